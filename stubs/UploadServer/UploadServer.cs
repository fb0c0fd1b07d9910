// Stand-in for the upload service, which can't be reached here: it reads the multipart form that
// PostSender posts and answers with the login, password and document as they arrived.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UploadServer
{
	public class UploadServer
	{
		private HttpListener listener = new HttpListener();
		public int posts;

		public static void Main(string[] args)
		{
			new UploadServer().Start(args[0]);
			Console.WriteLine("Upload stand-in listening on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start(string prefix)
		{
			this.listener.Prefixes.Add(prefix);
			this.listener.Start();
			Thread thread = new Thread(this.Listen);
			thread.IsBackground = true;
			thread.Start();
		}

		private void Listen()
		{
			while (true)
			{
				HttpListenerContext context = this.listener.GetContext();
				Interlocked.Increment(ref this.posts);
				string answer = this.Answer(context.Request);
				context.Response.StatusCode = answer == null ? 400 : 200;
				byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "multipart/form-data POST expected");
				context.Response.ContentType = "text/plain; charset=utf-8";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private string Answer(HttpListenerRequest request)
		{
			Match boundary = Regex.Match(request.ContentType ?? "", "^multipart/form-data; boundary=(.+)$");
			if (request.HttpMethod != "POST" || !boundary.Success)
			{
				return null;
			}
			string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
			string delimiter = Regex.Escape("--" + boundary.Groups[1].Value);
			// Each part: its headers, a blank line, then the value up to the line break before the next delimiter.
			string pattern = delimiter + "\r?\nContent-Disposition: form-data; name=\"(\\w+)\".*?\r?\n\r?\n(.*?)\r?\n(?=" + delimiter + ")";
			StringBuilder answer = new StringBuilder();
			foreach (Match part in Regex.Matches(body, pattern, RegexOptions.Singleline))
			{
				answer.Append(part.Groups[1].Value + "=" + part.Groups[2].Value + "\n");
			}
			return answer.ToString();
		}
	}
}
