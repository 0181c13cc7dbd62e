/*
 * Checks the WiX XML that Package writes by serializing it to a string and querying it with LINQ
 * to XML. The tests cover where files, services, registry values, shortcuts and custom actions
 * land under a Product. They also check that adding a chained .msi turns the root into a Bundle,
 * and how custom action flags become install conditions.
 */
namespace Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Xml.Linq;
	using OldBear;
	using Xunit;

	public class PackageTests
	{
		/// <summary>
		/// Every element lookup must be qualified with this namespace; an unqualified name such as
		/// "Product" would match nothing.
		/// </summary>
		private static readonly XNamespace Wix = "http://schemas.microsoft.com/wix/2006/wi";

		private static Package NewPackage()
		{
			return new Package("Demo", "Demo App", "Demo Vendor", "1.2.3", "Demo package", Guid.NewGuid());
		}

		/// <summary>
		/// Goes through a StringWriter so the assertions see exactly the text Package emits, parsed
		/// into an XDocument.
		/// </summary>
		private static XDocument ToXml(Package package)
		{
			var writer = new StringWriter();
			package.ToXml(writer);
			return XDocument.Parse(writer.ToString());
		}

		[Fact]
		public void ProductHoldsFilesRegistryShortcutsAndCustomActions()
		{
			var package = NewPackage();
			var source = Path.Combine("build", "svc.exe");
			package.AddFile(source, Path.Combine("bin", "x64"),
				new Package.ServiceConfig("DemoSvc", "Demo Service", "Runs the demo"));
			package.AddRegistry("HKLM", @"Software\Demo", "Path", "string", "[ProductDir]");
			package.AddStartMenuShortcut("Demo", "Starts the demo", "[ProductDir]demo.exe");
			package.AddCustomAction(id: "RunDemo", command: "[ProductDir]demo.exe", after: "InstallFinalize");
			package.AddFile("notes.txt", "x64");
			package.AddFile("readme.txt", "Demo Data");

			var xml = ToXml(package);

			var product = xml.Root.Element(Wix + "Product");
			var productDir = product.Descendants(Wix + "Directory").Single(d => (string)d.Attribute("Id") == "ProductDir");
			// The ProductDir directory is expected to sit two levels below the 64-bit program
			// files folder, with one directory between them.
			Assert.Equal("ProgramFiles64Folder", (string)productDir.Parent.Parent.Attribute("Id"));
			// Folders of one name at two depths, and a name with a space, get distinct valid ids.
			var ids = product.Descendants(Wix + "Directory").Select(d => (string)d.Attribute("Id")).ToList();
			Assert.Equal(ids.Count, ids.Distinct().Count());
			Assert.All(ids, id => Assert.Matches("^[A-Za-z_][A-Za-z0-9_.]*$", id));
			// Taking the first nested directory twice reaches bin and then x64, the target from
			// the first AddFile call; the second AddFile puts another x64 directly under
			// ProductDir.
			var x64 = productDir.Element(Wix + "Directory").Element(Wix + "Directory");
			Assert.Equal(new[] { "bin", "x64" }, new[] { x64.Parent, x64 }.Select(d => (string)d.Attribute("Name")));
			var file = x64.Element(Wix + "Component").Element(Wix + "File");
			Assert.Equal("svc.exe", (string)file.Attribute("Name"));
			Assert.Equal(source, (string)file.Attribute("Source"));
			// The ServiceConfig passed with the file yields a ServiceInstall element beside the
			// File inside the same component.
			Assert.Equal("DemoSvc", (string)file.Parent.Element(Wix + "ServiceInstall").Attribute("Name"));

			var value = productDir.Descendants(Wix + "RegistryValue").Single();
			Assert.Equal("Path", (string)value.Attribute("Name"));
			Assert.Equal(@"Software\Demo", (string)value.Parent.Attribute("Key"));

			var shortcut = product.Descendants(Wix + "Shortcut").Single();
			Assert.Equal("[ProductDir]demo.exe", (string)shortcut.Attribute("Target"));

			Assert.Equal("[ProductDir]demo.exe", (string)product.Element(Wix + "CustomAction").Attribute("ExeCommand"));
			var custom = product.Element(Wix + "InstallExecuteSequence").Element(Wix + "Custom");
			Assert.Equal("RunDemo", (string)custom.Attribute("Action"));
			Assert.Equal("InstallFinalize", (string)custom.Attribute("After"));

			// Every component is referenced by the product's feature.
			var components = product.Descendants(Wix + "Component").Select(c => (string)c.Attribute("Id"));
			// The feature is found by the package's first constructor argument, Demo. Its refs are
			// compared with all component ids after sorting both, so the order in which they are
			// emitted does not matter.
			var refs = product.Elements(Wix + "Feature").Single(f => (string)f.Attribute("Id") == "Demo")
				.Elements(Wix + "ComponentRef").Select(c => (string)c.Attribute("Id"));
			Assert.Equal(components.OrderBy(id => id), refs.OrderBy(id => id));
		}

		[Fact]
		public void ChainedMsiGivesBundle()
		{
			var package = NewPackage();
			package.AddFile("demo.exe", "");
			package.AddMsiPackage(@"C:\build\Demo.msi");

			var xml = ToXml(package);

			// Adding an .msi package replaces the Product root entirely, even though a plain file
			// was also added.
			Assert.Null(xml.Root.Element(Wix + "Product"));
			var msi = xml.Root.Element(Wix + "Bundle").Element(Wix + "Chain").Element(Wix + "MsiPackage");
			Assert.Equal(@"C:\build\Demo.msi", (string)msi.Attribute("SourceFile"));
		}

		[Fact]
		public void CustomActionConditionsAreJoined()
		{
			var package = NewPackage();
			package.AddCustomAction(id: "Both", command: "a.exe", needUserInterface: true, installOnly: true);
			package.AddCustomAction(id: "UiOnly", command: "b.exe", needUserInterface: true);
			package.AddCustomAction(id: "InstallOnly", command: "c.exe", installOnly: true);

			var conditions = ToXml(package).Descendants(Wix + "Custom").Select(c => c.Value);

			// Results follow the order of the AddCustomAction calls, and when both flags are set
			// the UI check comes first, joined to the install check by AND.
			Assert.Equal(new[] { "UILevel > 2 AND NOT Installed", "UILevel > 2", "NOT Installed" }, conditions);
		}
	}
}
