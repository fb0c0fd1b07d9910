// Plays the COM client's part: creates PostSender and sends one document without a proxy.
// Usage: mono Example.exe address login password file
using System;
using POSTSender;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			PostSender sender = new PostSender();
			Console.WriteLine(sender.about());
			Console.WriteLine(sender.sendDocument(args[1], args[2], args[0], null, null, null, 0, args[3]));
		}
	}
}
