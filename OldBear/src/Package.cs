/*
 * Collects the contents of a Windows Installer setup in memory and writes them out as a WiX source
 * document. Callers add files, registry values, shortcuts, custom actions and chained MSI packages
 * through the Add methods, then call ToXml to emit the XML. Files are kept in a tree of
 * DirectoryEntry nodes built from their target paths, while the other kinds live in flat lists. If
 * any MSI package was added, the output is a Bundle that chains those packages and nothing else is
 * written. Otherwise a Product is written, and the component ids gathered while writing content
 * are listed in one Feature near its end.
 */
namespace OldBear
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;

	public class Package
	{
		/// <summary>
		/// Node of the install tree: Subs maps child folder names to nodes and Files maps file
		/// names to entries, both keyed by exact, case-sensitive strings.
		/// </summary>
		private class DirectoryEntry
		{
			public string Name { get; }
			public Dictionary<string, DirectoryEntry> Subs { get; }
			public Dictionary<string, FileEntry> Files { get; }

			public DirectoryEntry(string name)
			{
				Name = name;
				Subs = new Dictionary<string, DirectoryEntry>();
				Files = new Dictionary<string, FileEntry>();
			}

			/// <summary>
			/// Finds or creates the folder for the relative path, then adds the file;
			/// Dictionary.Add throws ArgumentException if that folder already holds a file with the
			/// same name.
			/// </summary>
			public void AddFile(string directory, FileEntry file)
			{
				GetDir(directory).Files.Add(file.Name, file);
			}

			/// <summary>
			/// Consumes one path segment per call and creates missing child folders on the way. On
			/// Windows, "bin\x64" takes "bin" and recurses with "x64", which takes "x64" and
			/// recurses with "", and that call returns the x64 node. Only
			/// Path.DirectorySeparatorChar splits segments; the alternate separator stays inside a
			/// name.
			/// </summary>
			DirectoryEntry GetDir(string directory)
			{
				if (string.IsNullOrEmpty(directory)) return this;

				var dirSepIndex = directory.IndexOf(Path.DirectorySeparatorChar);
				var dirName = directory;
				var subPath = "";
				if (dirSepIndex > 0)
				{
					dirName = directory.Substring(0, dirSepIndex);
					subPath = directory.Substring(dirSepIndex + 1);
				}

				DirectoryEntry dir;
				if (!Subs.TryGetValue(dirName, out dir))
				{
					dir = new DirectoryEntry(dirName);
					Subs.Add(dirName, dir);
				}

				return dir.GetDir(subPath);
			}
		}

		/// <summary>
		/// One installed file: Name is its name on the target machine, Source the path read at
		/// build time, and a non-null ServiceConfig makes the file's component also install and
		/// control a service.
		/// </summary>
		private class FileEntry
		{
			public string Name { get; }
			public string Source { get; }
			public ServiceConfig ServiceConfig { get; }

			public FileEntry(string name, string source, ServiceConfig serviceConfig)
			{
				Name = name;
				Source = source;
				ServiceConfig = serviceConfig;
			}
		}

		/// <summary>
		/// Held as given and written verbatim into RegistryKey and RegistryValue attributes; no
		/// value is checked here.
		/// </summary>
		private class RegistryEntry
		{
			public string Root { get; }
			public string Key { get; }
			public string Name { get; }
			public string Type { get; }
			public string Value { get; }

			public RegistryEntry(string root, string key, string name, string type, string value)
			{
				Root = root;
				Key = key;
				Name = name;
				Type = type;
				Value = value;
			}
		}

		/// <summary>
		/// Settings for the ServiceInstall and ServiceControl elements. Name also forms both
		/// element ids. Start and Account default to automatic start under LocalSystem.
		/// </summary>
		public class ServiceConfig
		{
			public string Name { get; }
			public string DisplayName { get; }
			public string Description { get; }
			public string Start { get; }
			public string Account { get; }

			public ServiceConfig(string name, string displayName, string description,
				string start = "auto", string account = "LocalSystem")
			{
				Name = name;
				DisplayName = displayName;
				Description = description;
				Start = start;
				Account = account;
			}
		}

		/// <summary>
		/// WorkDir and IconFilePath may be null: a null WorkDir is written as ProductDir, and a
		/// null icon path writes no Icon element.
		/// </summary>
		public class ShortcutEntry
		{
			public string Name { get; }
			public string Description { get; }
			public string Target { get; }
			public string WorkDir { get; }
			public string IconFilePath { get; }

			public ShortcutEntry(string name, string description, string target, string workDir, string iconFilePath)
			{
				Name = name;
				Description = description;
				Target = target;
				WorkDir = workDir;
				IconFilePath = iconFilePath;
			}
		}

		/// <summary>
		/// Before and After name the action to sequence against and are each written only when not
		/// null; Execute decides impersonation and Wait decides the Return mode.
		/// </summary>
		public class CustomActionEntry
		{

			public string Id { get; }
			public string Command { get; }
			public string WorkDir { get; }
			public string Before { get; }
			public string After { get; }
			public bool Wait { get; }
			public bool NeedUserInterface { get; }
			public string Execute { get; }
			public bool InstallOnly { get; }

			public CustomActionEntry(string id, string command, string workDir,
				string before, string after, bool wait, bool needUserInterface, string execute, bool installOnly)
			{
				Id = id;
				Command = command;
				WorkDir = workDir;
				Before = before;
				After = after;
				Wait = wait;
				NeedUserInterface = needUserInterface;
				Execute = execute;
				InstallOnly = installOnly;
			}
		}

		/// <summary>
		/// Any entry of this kind switches ToXml to bundle output.
		/// </summary>
		public class MsiPackageEntry
		{
			public string SourceFile { get; }

			public MsiPackageEntry(string sourceFile)
			{
				SourceFile = sourceFile;
			}
		}

		public string Id { get; }
		public string Title { get; }
		public string Author { get; }
		public string Version { get; }
		public string Description { get; }
		/// <summary>
		/// Written in Guid.ToString()'s default hyphenated form to both the Bundle and the Product.
		/// </summary>
		public Guid UpgradeCode { get; }

		/// <summary>
		/// Null means no product icon is written.
		/// </summary>
		private readonly string _iconFile;
		/// <summary>
		/// Unnamed root that stands for ProductDir; files added with a null or empty target land
		/// directly in it.
		/// </summary>
		private readonly DirectoryEntry _rootDir;
		private readonly List<RegistryEntry> _registries;
		private readonly List<ShortcutEntry> _startMenuShortcuts;
		private readonly List<ShortcutEntry> _desktopShortcuts;
		private readonly List<CustomActionEntry> _customActions;
		private readonly List<MsiPackageEntry> _msiPackages;

		/// <summary>
		/// One shared generator for custom action, file and directory ids; ids are random rather than
		/// derived from content, so two builds of the same package give different ids.
		/// </summary>
		private static readonly Random Random = new Random();

		public Package(string id, string title, string author, string version, string description, Guid upgradeCode,
			string iconFile = null)
		{
			Id = id;
			Title = title;
			Author = author;
			Version = version;
			Description = description;
			UpgradeCode = upgradeCode;
			_iconFile = iconFile;

			_rootDir = new DirectoryEntry("");
			_registries = new List<RegistryEntry>();
			_startMenuShortcuts = new List<ShortcutEntry>();
			_desktopShortcuts = new List<ShortcutEntry>();
			_customActions = new List<CustomActionEntry>();
			_msiPackages = new List<MsiPackageEntry>();
		}

		/// <summary>
		/// Uses the source's file name as the installed name: source "out\App.exe" with target
		/// "bin" installs App.exe in bin under ProductDir.
		/// </summary>
		public void AddFile(string source, string target, ServiceConfig serviceConfig = null)
		{
			AddFile(Path.GetFileName(source), source, target, serviceConfig);
		}

		/// <summary>
		/// target is a path relative to ProductDir; null or empty puts the file in ProductDir
		/// itself.
		/// </summary>
		public void AddFile(string name, string source, string target, ServiceConfig serviceConfig = null)
		{
			_rootDir.AddFile(target, new FileEntry(name, source, serviceConfig));
		}

		public void AddRegistry(string root, string key, string name, string type, string value)
		{
			_registries.Add(new RegistryEntry(root, key, name, type, value));
		}

		public void AddStartMenuShortcut(string name, string description, string target, string workDir = null, string iconFilePath = null)
		{
			_startMenuShortcuts.Add(new ShortcutEntry(name, description, target, workDir, iconFilePath));
		}

		public void AddDesktopShortcut(string name, string description, string target, string workDir = null, string iconFilePath = null)
		{
			_desktopShortcuts.Add(new ShortcutEntry(name, description, target, workDir, iconFilePath));
		}

		/// <summary>
		/// Draws an id between 0 and int.MaxValue - 1 from the shared Random, for example
		/// "CustomAction_123456", so the id changes on every build; the other overload takes an id
		/// the caller fixes.
		/// </summary>
		public void AddCustomAction(string command, string before = null, string after = null,
			bool wait = true, bool needUserInterface = false, string workDir = null, string execute = "immediate", bool installOnly = false)
		{
			var id = "CustomAction_" + Random.Next(0, int.MaxValue);
			AddCustomAction(id, command, before, after, wait, needUserInterface, workDir, execute, installOnly);
		}

		public void AddCustomAction(string id, string command, string before = null, string after = null,
			bool wait = true, bool needUserInterface = false, string workDir = null, string execute = "immediate", bool installOnly = false)
		{
			_customActions.Add(new CustomActionEntry(id, command, workDir, before, after, wait, needUserInterface, execute, installOnly));
		}

		public void AddMsiPackage(string path)
		{
			_msiPackages.Add(new MsiPackageEntry(path));
		}

		/// <summary>
		/// Returns false and writes nothing when no MSI package was added, which tells ToXml to
		/// write a Product instead. Otherwise the Bundle uses the standard WiX bootstrapper UI with
		/// an RTF license and chains every package in the order added, each forced to install per
		/// machine.
		/// </summary>
		bool WriteBundleNode(XmlWriter xmlWriter)
		{
			if (_msiPackages.Count <= 0) return false;

			xmlWriter.WriteStartElement("Bundle");
			xmlWriter.WriteAttributeString("Version", Version);
			xmlWriter.WriteAttributeString("UpgradeCode", UpgradeCode.ToString());

			xmlWriter.WriteStartElement("BootstrapperApplicationRef");
			xmlWriter.WriteAttributeString("Id", "WixStandardBootstrapperApplication.RtfLicense");
			xmlWriter.WriteEndElement();

			xmlWriter.WriteStartElement("Chain");
			foreach (var msi in _msiPackages)
			{
				xmlWriter.WriteStartElement("MsiPackage");
				xmlWriter.WriteAttributeString("SourceFile", msi.SourceFile);
				xmlWriter.WriteAttributeString("ForcePerMachine", "yes");
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement();

			xmlWriter.WriteEndElement();
			return true;
		}

		/// <summary>
		/// Writes every CustomAction definition first, then one InstallExecuteSequence that
		/// schedules each by id; no sequence element is written when the list is empty.
		/// </summary>
		void WriteCustomActionNode(XmlWriter xmlWriter)
		{
			foreach (var item in _customActions)
			{
				xmlWriter.WriteStartElement("CustomAction");
				xmlWriter.WriteAttributeString("Id", item.Id);
				xmlWriter.WriteAttributeString("Directory", item.WorkDir ?? "ProductDir");
				xmlWriter.WriteAttributeString("ExeCommand", item.Command);
				xmlWriter.WriteAttributeString("Execute", item.Execute);
				// Only the exact, case-sensitive value "deferred" turns impersonation off; any
				// other Execute value, such as "Deferred" or "commit", keeps impersonation on.
				xmlWriter.WriteAttributeString("Impersonate", item.Execute.Equals("deferred") ? "no" : "yes");
				// Wait true maps to "ignore", so the installer waits for the command but ignores
				// its exit code; false starts it without waiting.
				xmlWriter.WriteAttributeString("Return", item.Wait ? "ignore" : "asyncNoWait");
				xmlWriter.WriteEndElement();
			}

			if (_customActions.Count > 0)
			{
				xmlWriter.WriteStartElement("InstallExecuteSequence");
				foreach (var item in _customActions)
				{
					xmlWriter.WriteStartElement("Custom");
					xmlWriter.WriteAttributeString("Action", item.Id);
					if (item.Before != null) xmlWriter.WriteAttributeString("Before", item.Before);
					if (item.After != null) xmlWriter.WriteAttributeString("After", item.After);

					// These three writes form the Custom element's condition text: both flags give
					// "UILevel > 2 AND NOT Installed", InstallOnly alone gives "NOT Installed",
					// and neither flag leaves the action without a condition.
					if (item.NeedUserInterface) xmlWriter.WriteString("UILevel > 2");
					if (item.NeedUserInterface && item.InstallOnly) xmlWriter.WriteString(" AND ");
					if (item.InstallOnly) xmlWriter.WriteString("NOT Installed");

					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// The XmlWriter is disposed before returning, which flushes all output into writer.
		/// </summary>
		public void ToXml(TextWriter writer)
		{
			using (var xmlWriter = XmlWriter.Create(writer))
			{
				xmlWriter.WriteStartElement("Wix", "http://schemas.microsoft.com/wix/2006/wi");

				// A bundle replaces the Product entirely, so files, registry values, shortcuts and
				// custom actions are not written once any MSI package exists.
				if (!WriteBundleNode(xmlWriter))
				{
					// Product node
					xmlWriter.WriteStartElement("Product");
					WriteProductAttributes(xmlWriter);
					WritePackageNode(xmlWriter);
					WriteMediaNode(xmlWriter);
					WriteDotNetNode(xmlWriter);
					WriteIconNode(xmlWriter);

					WriteVcRedist(xmlWriter);

					// WriteContent fills this with the id of each component it writes, so it must
					// run before WriteFeature, which references them all.
					var componentIds = new List<string>();
					WriteContent(xmlWriter, componentIds);
					WriteUpgradeNode(xmlWriter);
					WriteFeature(xmlWriter, componentIds);
					WriteCustomActionNode(xmlWriter);
					xmlWriter.WriteEndElement();
				}

				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Id "*" lets WiX generate a new product code on every build, while Version and
		/// UpgradeCode come from the package.
		/// </summary>
		void WriteProductAttributes(XmlWriter xmlWriter)
		{
			xmlWriter.WriteAttributeString("Id", "*");
			xmlWriter.WriteAttributeString("Name", Title);
			xmlWriter.WriteAttributeString("Language", "2052");
			xmlWriter.WriteAttributeString("Version", Version);
			xmlWriter.WriteAttributeString("UpgradeCode", UpgradeCode.ToString());
			xmlWriter.WriteAttributeString("Manufacturer", Author);
			xmlWriter.WriteAttributeString("Codepage", "936");
		}

		/// <summary>
		/// Registers the icon under a fixed id and points ARPPRODUCTICON at it, the property that
		/// sets the icon shown in Add/Remove Programs.
		/// </summary>
		private void WriteIconNode(XmlWriter xmlWriter)
		{
			if (_iconFile == null)
				return;

			xmlWriter.WriteStartElement("Icon");
			xmlWriter.WriteAttributeString("Id", "ProductionIcon");
			xmlWriter.WriteAttributeString("SourceFile", _iconFile);
			xmlWriter.WriteEndElement();

			xmlWriter.WriteStartElement("Property");
			xmlWriter.WriteAttributeString("Id", "ARPPRODUCTICON");
			xmlWriter.WriteAttributeString("Value", "ProductionIcon");
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Targets x64 and installs per machine, matching ProgramFiles64Folder in WriteContent and
		/// Win64 on the registry component.
		/// </summary>
		void WritePackageNode(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("Package");
			xmlWriter.WriteAttributeString("Description", Description);
			xmlWriter.WriteAttributeString("InstallerVersion", "200");
			xmlWriter.WriteAttributeString("Compressed", "yes");
			xmlWriter.WriteAttributeString("InstallScope", "perMachine");
			xmlWriter.WriteAttributeString("Platform", "x64");
			xmlWriter.WriteEndElement(); // Package
		}

		/// <summary>
		/// All files go into one cabinet embedded in the MSI; Id 1 is also the DiskId that the
		/// merge modules in WriteVcRedist use.
		/// </summary>
		void WriteMediaNode(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("Media");
			xmlWriter.WriteAttributeString("Id", "1");
			xmlWriter.WriteAttributeString("Cabinet", "contents.cab");
			xmlWriter.WriteAttributeString("EmbedCab", "yes");
			xmlWriter.WriteAttributeString("CompressionLevel", "high");
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// NETFRAMEWORK45 comes from WixNetFxExtension, which Packager passes to both WiX tools.
		/// The Installed clause lets an already installed product pass, so repair and uninstall
		/// still run when the framework is missing.
		/// </summary>
		private void WriteDotNetNode(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("PropertyRef");
			xmlWriter.WriteAttributeString("Id", "NETFRAMEWORK45");
			xmlWriter.WriteEndElement();

			xmlWriter.WriteStartElement("Condition");
			xmlWriter.WriteAttributeString("Message", "This application requires .NET Framework 4.5. Please install the .NET Framework then run this installer again.");
			xmlWriter.WriteCData("Installed OR NETFRAMEWORK45");
			xmlWriter.WriteEndElement();
		}

		void WriteContent(XmlWriter xmlWriter, List<string> componentIds)
		{
			// Nesting is TARGETDIR > ProgramFiles64Folder > CompanyDir > ProductDir. Registry values
			// sit under ProductDir, and shortcut folders sit beside ProgramFiles64Folder under
			// TARGETDIR; the three closes below end ProductDir, CompanyDir and ProgramFiles64Folder.
			WriteStartDirectoryNode(xmlWriter, "TARGETDIR", "SourceDir");
			WriteStartDirectoryNode(xmlWriter, "ProgramFiles64Folder");
			WriteStartDirectoryNode(xmlWriter, "CompanyDir", "Example Vendor");
			WriteStartDirectoryNode(xmlWriter, "ProductDir", Id);
			WriteDirectoryNode(xmlWriter, _rootDir, componentIds);
			WriteRegistryNode(xmlWriter, componentIds);
			xmlWriter.WriteEndElement(); // Directory
			xmlWriter.WriteEndElement(); // Directory
			xmlWriter.WriteEndElement(); // Directory

			WriteStartMenuShortcuts(xmlWriter, componentIds);
			WriteDesktopShortcuts(xmlWriter, componentIds);

			xmlWriter.WriteEndElement(); // Directory
		}

		/// <summary>
		/// Leaves the element open; each caller must call WriteEndElement once its children are
		/// written. A null name writes no Name attribute, as for ProgramFiles64Folder.
		/// </summary>
		static void WriteStartDirectoryNode(XmlWriter xmlWriter, string id, string name = null)
		{
			xmlWriter.WriteStartElement("Directory");
			xmlWriter.WriteAttributeString("Id", id);
			if (name != null) xmlWriter.WriteAttributeString("Name", name);
		}

		/// <summary>
		/// Each directory's files are written before its subdirectories. Subdirectory ids are random
		/// like file ids, so folders with the same name at different depths get ids of their own.
		/// </summary>
		static void WriteDirectoryNode(XmlWriter xmlWriter, DirectoryEntry dir, List<string> componentIds)
		{
			foreach (var file in dir.Files.Values)
			{
				WriteFileNode(xmlWriter, file, componentIds);
			}

			foreach (var sub in dir.Subs.Values)
			{
				WriteStartDirectoryNode(xmlWriter, "Dir_" + Random.Next(0, int.MaxValue), sub.Name);
				WriteDirectoryNode(xmlWriter, sub, componentIds);
				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Each file gets its own component whose id is reused as the File id and added to
		/// componentIds for the Feature; the file is the key path, and Guid "*" lets WiX derive the
		/// component GUID.
		/// </summary>
		static void WriteFileNode(XmlWriter xmlWriter, FileEntry entry, List<string> componentIds)
		{
			var id = "File_" + Random.Next(0, int.MaxValue);
			componentIds.Add(id);
			xmlWriter.WriteStartElement("Component");
			xmlWriter.WriteAttributeString("Id", id);
			xmlWriter.WriteAttributeString("Guid", "*");
			xmlWriter.WriteStartElement("File");
			xmlWriter.WriteAttributeString("Id", id);
			xmlWriter.WriteAttributeString("Name", entry.Name);
			xmlWriter.WriteAttributeString("Source", entry.Source);
			xmlWriter.WriteAttributeString("KeyPath", "yes");
			xmlWriter.WriteEndElement(); // File

			// The service sits in the same component, so it is installed and removed together with
			// its file.
			if (entry.ServiceConfig != null)
			{
				WriteServiceNode(xmlWriter, entry.ServiceConfig);
			}

			xmlWriter.WriteEndElement(); // Component
		}

		/// <summary>
		/// The service runs in its own process, starts on install, stops on install and uninstall,
		/// and is removed on uninstall; Vital makes a failed service install fail the setup.
		/// </summary>
		private static void WriteServiceNode(XmlWriter xmlWriter, ServiceConfig serviceConfig)
		{
			xmlWriter.WriteStartElement("ServiceInstall");
			xmlWriter.WriteAttributeString("Id", "ServiceInstall_" + serviceConfig.Name);
			xmlWriter.WriteAttributeString("Name", serviceConfig.Name);
			xmlWriter.WriteAttributeString("DisplayName", serviceConfig.DisplayName);
			xmlWriter.WriteAttributeString("Description", serviceConfig.Description);
			xmlWriter.WriteAttributeString("Start", serviceConfig.Start);
			xmlWriter.WriteAttributeString("Account", serviceConfig.Account);

			xmlWriter.WriteAttributeString("Type", "ownProcess");
			xmlWriter.WriteAttributeString("Vital", "yes");
			xmlWriter.WriteAttributeString("ErrorControl", "ignore");
			xmlWriter.WriteAttributeString("Interactive", "no");
			xmlWriter.WriteEndElement(); // ServiceInstall

			xmlWriter.WriteStartElement("ServiceControl");
			xmlWriter.WriteAttributeString("Id", "ServiceStart_" + serviceConfig.Name);
			xmlWriter.WriteAttributeString("Start", "install");
			xmlWriter.WriteAttributeString("Stop", "both");
			xmlWriter.WriteAttributeString("Remove", "uninstall");
			xmlWriter.WriteAttributeString("Name", serviceConfig.Name);
			xmlWriter.WriteAttributeString("Wait", "yes");
			xmlWriter.WriteEndElement(); // ServiceControl
		}

		/// <summary>
		/// All registry values share one component with the fixed id "Registry", and nothing is
		/// written when none were added. Win64 puts the keys in the 64-bit registry view, and each
		/// value gets its own RegistryKey element even when several share a key.
		/// </summary>
		void WriteRegistryNode(XmlWriter xmlWriter, List<string> componentIds)
		{
			if (_registries.Count == 0) return;

			var componentId = "Registry";
			componentIds.Add(componentId);
			xmlWriter.WriteStartElement("Component");
			xmlWriter.WriteAttributeString("Id", componentId);
			xmlWriter.WriteAttributeString("Guid", "*");
			xmlWriter.WriteAttributeString("Win64", "yes");

			foreach (var item in _registries)
			{
				xmlWriter.WriteStartElement("RegistryKey");
				xmlWriter.WriteAttributeString("Root", item.Root);
				xmlWriter.WriteAttributeString("Key", item.Key);
				xmlWriter.WriteStartElement("RegistryValue");
				xmlWriter.WriteAttributeString("Type", item.Type);
				xmlWriter.WriteAttributeString("Name", item.Name);
				xmlWriter.WriteAttributeString("Value", item.Value);
				xmlWriter.WriteEndElement(); // RegistryValue
				xmlWriter.WriteEndElement(); // RegistryKey
			}

			xmlWriter.WriteEndElement(); // Component
		}

		/// <summary>
		/// The start menu folder named after Author is created only when at least one start menu
		/// shortcut exists.
		/// </summary>
		private void WriteStartMenuShortcuts(XmlWriter xmlWriter, List<string> componentIds)
		{
			if (_startMenuShortcuts.Count == 0) return;

			WriteStartDirectoryNode(xmlWriter, "ProgramMenuFolder", "StartMenu");
			WriteStartDirectoryNode(xmlWriter, "ProgramMenuCompanyFolder", Author);
			WriteShortcutNodes(xmlWriter, "StartMenuShortcuts", _startMenuShortcuts, componentIds);
			xmlWriter.WriteEndElement(); //ProgramMenuCompanyFolder
			xmlWriter.WriteEndElement(); //ProgramMenuFolder
		}

		private void WriteDesktopShortcuts(XmlWriter xmlWriter, List<string> componentIds)
		{
			if (_desktopShortcuts.Count == 0) return;

			WriteStartDirectoryNode(xmlWriter, "DesktopFolder", "Desktop");
			WriteShortcutNodes(xmlWriter, "DesktopShortcuts", _desktopShortcuts, componentIds);
			xmlWriter.WriteEndElement(); // DesktopFolder
		}

		/// <summary>
		/// All shortcuts of one folder share a single component, and id names both that component
		/// and its RemoveFolder. Shortcut ids append the list index, for example
		/// "DesktopShortcuts_0" and "DesktopShortcuts_1".
		/// </summary>
		private void WriteShortcutNodes(XmlWriter xmlWriter, string id, List<ShortcutEntry> entries, List<string> componentIds)
		{
			componentIds.Add(id);
			xmlWriter.WriteStartElement("Component");
			xmlWriter.WriteAttributeString("Id", id);
			xmlWriter.WriteAttributeString("Guid", "*");
			for (var i = 0; i < entries.Count; i++)
			{
				var entry = entries[i];
				var shortcutId = id + "_" + i;

				xmlWriter.WriteStartElement("Shortcut");
				xmlWriter.WriteAttributeString("Id", shortcutId);
				xmlWriter.WriteAttributeString("Name", entry.Name);
				xmlWriter.WriteAttributeString("Description", entry.Description);
				xmlWriter.WriteAttributeString("Target", entry.Target);
				xmlWriter.WriteAttributeString("WorkingDirectory", entry.WorkDir ?? "ProductDir");
				if (entry.IconFilePath != null)
				{
					xmlWriter.WriteStartElement("Icon");
					xmlWriter.WriteAttributeString("Id", shortcutId + "_icon");
					xmlWriter.WriteAttributeString("SourceFile", entry.IconFilePath);
					xmlWriter.WriteEndElement();
				}

				xmlWriter.WriteEndElement(); // Shortcut
			}

			// Removes the folder holding the shortcuts on uninstall.
			xmlWriter.WriteStartElement("RemoveFolder");
			xmlWriter.WriteAttributeString("Id", id);
			xmlWriter.WriteAttributeString("On", "uninstall");
			xmlWriter.WriteEndElement(); // RemoveFolder

			// A shortcut cannot be a component's key path, so a per-machine value named after the
			// component under HKLM\Software\ followed by the package Id serves as the key path.
			xmlWriter.WriteStartElement("RegistryValue");
			xmlWriter.WriteAttributeString("Root", "HKLM");
			xmlWriter.WriteAttributeString("Key", @"Software\" + Id);
			xmlWriter.WriteAttributeString("Type", "integer");
			xmlWriter.WriteAttributeString("Name", id);
			xmlWriter.WriteAttributeString("Value", "1");
			xmlWriter.WriteAttributeString("KeyPath", "yes");
			xmlWriter.WriteEndElement(); // RegistryValue

			xmlWriter.WriteEndElement(); // Component
		}

		/// <summary>
		/// Same-version upgrades are allowed, so reinstalling a build with an unchanged Version
		/// replaces the installed one; installing an older version fails with this message, where
		/// the installer expands [ProductName]. Scheduling after InstallInitialize removes the old
		/// product before the new one is installed.
		/// </summary>
		private void WriteUpgradeNode(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("MajorUpgrade");
			xmlWriter.WriteAttributeString("AllowDowngrades", "no");
			xmlWriter.WriteAttributeString("DowngradeErrorMessage", @"A newer version of [ProductName] is already installed.");
			xmlWriter.WriteAttributeString("AllowSameVersionUpgrades", "yes");
			xmlWriter.WriteAttributeString("Schedule", "afterInstallInitialize");
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Level 1 installs the feature by default; it references every id in componentIds, in the
		/// order the components were written.
		/// </summary>
		void WriteFeature(XmlWriter xmlWriter, List<string> componentIds)
		{
			xmlWriter.WriteStartElement("Feature");
			xmlWriter.WriteAttributeString("Id", Id);
			xmlWriter.WriteAttributeString("Title", Title);
			xmlWriter.WriteAttributeString("Level", "1");
			foreach (var componentId in componentIds)
			{
				xmlWriter.WriteStartElement("ComponentRef");
				xmlWriter.WriteAttributeString("Id", componentId);
				xmlWriter.WriteEndElement(); // ComponentRef
			}
			xmlWriter.WriteEndElement(); // Feature
		}

		/// <summary>
		/// Merges the Visual C++ runtime and MFC merge modules from a fixed path on the build
		/// machine into TARGETDIR. Each gets its own hidden feature that is installed by default
		/// and cannot be advertised. Language 0 marks the modules language-neutral, and DiskId 1
		/// matches the Media element.
		/// </summary>
		void WriteVcRedist(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("DirectoryRef");
			xmlWriter.WriteAttributeString("Id", "TARGETDIR");
			{
				xmlWriter.WriteStartElement("Merge");
				xmlWriter.WriteAttributeString("Id", "CrtRedist");
				xmlWriter.WriteAttributeString("SourceFile", @"C:\Program Files (x86)\Common Files\Merge Modules\Microsoft_VC140_CRT_x64.msm");
				xmlWriter.WriteAttributeString("DiskId", "1");
				xmlWriter.WriteAttributeString("Language", "0");
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement(); // DirectoryRef

			xmlWriter.WriteStartElement("DirectoryRef");
			xmlWriter.WriteAttributeString("Id", "TARGETDIR");
			{
				xmlWriter.WriteStartElement("Merge");
				xmlWriter.WriteAttributeString("Id", "MfcRedist");
				xmlWriter.WriteAttributeString("SourceFile", @"C:\Program Files (x86)\Common Files\Merge Modules\Microsoft_VC140_MFC_x64.msm");
				xmlWriter.WriteAttributeString("DiskId", "1");
				xmlWriter.WriteAttributeString("Language", "0");
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement(); // DirectoryRef

			xmlWriter.WriteStartElement("Feature");
			xmlWriter.WriteAttributeString("Id", "CrtRedist");
			xmlWriter.WriteAttributeString("Title", "Microsoft_VC140_CRT_x64");
			xmlWriter.WriteAttributeString("AllowAdvertise", "no");
			xmlWriter.WriteAttributeString("Display", "hidden");
			xmlWriter.WriteAttributeString("Level", "1");
			xmlWriter.WriteStartElement("MergeRef");
			xmlWriter.WriteAttributeString("Id", "CrtRedist");
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement(); // Feature

			xmlWriter.WriteStartElement("Feature"); 
			xmlWriter.WriteAttributeString("Id", "MfcRedist");
			xmlWriter.WriteAttributeString("Title", "Microsoft_VC140_MFC_x64");
			xmlWriter.WriteAttributeString("AllowAdvertise", "no");
			xmlWriter.WriteAttributeString("Display", "hidden");
			xmlWriter.WriteAttributeString("Level", "1");
			xmlWriter.WriteStartElement("MergeRef");
			xmlWriter.WriteAttributeString("Id", "MfcRedist");
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement(); // Feature
		}
	}
}
