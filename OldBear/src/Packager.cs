/*
 * Turns a Package into an installer by writing its WiX source to the current directory and then
 * running the WiX compiler and linker from the configured tool folder. Save and SaveToExe differ
 * only in the output extension, .msi or .exe, and both name the .wxs and the output after
 * Package.Id. The two tools run one after the other, and a nonzero exit code from either raises an
 * Exception that carries the command line.
 */
namespace OldBear
{
    using System;
    using System.IO;

    public class Packager
    {
        /// <summary>
        /// Folder holding candle.exe and light.exe; each tool name is combined with it.
        /// </summary>
        private readonly string _wixPath;

        public Packager(string wixPath)
        {
            _wixPath = wixPath;
        }

        /// <summary>
        ///     生成wxs，并在当前目录生成名为Package.Id的msi文件
        /// </summary>
        /// <param name="package">要打包的包内容</param>
        public string Save(Package package)
        {
            // Relative paths, so the files land in the process's current directory and replace any
            // earlier build with the same Id.
            var wxsFilePath = package.Id + ".wxs";
            var outputFilePath = package.Id + ".msi";

            using (var fileStream = File.CreateText(wxsFilePath))
            {
                package.ToXml(fileStream);
            }

            Save(wxsFilePath, outputFilePath);
            return outputFilePath;
        }

        public string SaveToExe(Package package)
        {
            var wxsFilePath = package.Id + ".wxs";
            var outputFilePath = package.Id + ".exe";

            using (var fileStream = File.CreateText(wxsFilePath))
            {
                package.ToXml(fileStream);
            }

            Save(wxsFilePath, outputFilePath);
            return outputFilePath;
        }

        public void Save(string wixFilePath, string outputFilePath)
        {
            // Replace swaps every ".wxs" in the path, so "App.wxs" compiles to "App.wixobj" beside
            // it. The extensions cover what ToXml references, such as NetFx for NETFRAMEWORK45 and
            // Bal for the bundle UI.
            var options =
                $"-nologo -ext WixBalExtension -ext WixNetFxExtension -ext WixUtilExtension -out \"{QuotedPath(wixFilePath.Replace(".wxs", ".wixobj"))}\" \"{QuotedPath(wixFilePath)}\"";

            if (CommonUtils.RunProcess(Path.Combine(_wixPath, "candle.exe"), options) != 0)
            {
                throw new Exception($"Failed to compile WiX template, command invoked was: 'candle.exe {options}'");
            }

            // Links the object file into the final output; -sval skips validation of the result.
            options =
                $"-ext WixBalExtension -ext WixNetFxExtension -ext WixUIExtension -ext WixUtilExtension -cultures:zh-CN -sval -out \"{QuotedPath(outputFilePath)}\" \"{QuotedPath(wixFilePath.Replace(".wxs", ".wixobj"))}\"";
            if (CommonUtils.RunProcess(Path.Combine(_wixPath, "light.exe"), options) != 0)
            {
                throw new Exception($"Failed to link WiX template, command invoked was: 'light.exe {options}'");
            }
        }

        /// <summary>
        /// Adds no quotes; it only rejects paths that would break the quotes around them: an
        /// embedded quote, or a trailing backslash, which would escape the closing quote. Null
        /// yields an empty string.
        /// </summary>
        private static string QuotedPath(string path)
        {
            if (path == null) return "";
            if (path.IndexOf('"') >= 0 || path.EndsWith("\\"))
                throw new ArgumentException("Invalid path: " + path);
            return path;
        }
    }
}
