/*
 * Command-line example that describes an installer for the UnInstaller.exe next to this program.
 * It builds the installer into an .msi using the WiX folder given as the first argument, copies
 * the .msi into the publish folder and updates that folder's publish list. It returns 2 when the
 * argument count is wrong and 0 after publishing.
 */
namespace Example
{
	using System;
	using System.IO;
	using OldBear;

	/// <summary>
	///     Packs the built UnInstaller.exe into an .msi in the current folder and publishes it.
	///     Usage: Example.exe &lt;wix folder&gt; &lt;publish folder&gt; &lt;version&gt;
	/// </summary>
	internal class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: Example.exe <wix folder> <publish folder> <version>");
				return 2;
			}

			// new Version throws on text that is not a valid version, such as "1" or "a.b", so bad
			// input stops the run before any file is written.
			var version = new Version(args[2]);
			var uninstaller = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnInstaller.exe");

			var package = new Package("UnInstaller", "UnInstaller", "Example Vendor", version.ToString(),
				"Removes the update client", new Guid("3b0d6a51-6f1e-4c55-9a39-2f4f1e0d6c7a"));
			package.AddFile(uninstaller, "bin");
			package.AddRegistry("HKLM", @"Software\UnInstaller", "Version", "string", version.ToString());
			package.AddStartMenuShortcut("UnInstaller", "Removes the update client", @"[ProductDir]bin\UnInstaller.exe");
			package.AddCustomAction("RunUnInstaller", @"[ProductDir]bin\UnInstaller.exe", null, "InstallFiles",
				execute: "deferred", installOnly: true);

			// The returned path is printed through GetFullPath, so the result may be relative to
			// the current directory.
			var msi = new Packager(args[0]).Save(package);
			Console.WriteLine("package: " + Path.GetFullPath(msi));

			var published = new Publisher(package.Id, "https://downloads.example.com/uninstaller")
				.Publish(args[1], msi, version);
			Console.WriteLine("published: " + Path.GetFullPath(published));
			Console.WriteLine("publish list: " + Path.GetFullPath(Path.Combine(args[1], package.Id + ".publish")));
			return 0;
		}
	}
}
