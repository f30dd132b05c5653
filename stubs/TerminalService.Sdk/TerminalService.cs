// Replacement of the terminal service's SDK, which no registry serves. The terminal service keeps files
// for each terminal group; here a folder stands in for it: <folder>/<terminal group id>/<file name>.
using System;
using System.IO;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalService
    {
        /// <summary>The file's text kept for the terminal group; null when there is none.</summary>
        string GetFile(Guid terminalGroupId, string fileName);

        void SaveFile(Guid terminalGroupId, string fileName, string content);
    }
}

namespace TerminalService.Sdk
{
    public sealed class FolderTerminalService : ITerminalService
    {
        private readonly string _folder;

        public FolderTerminalService(string folder) => _folder = folder;

        public string GetFile(Guid terminalGroupId, string fileName)
        {
            var path = GetPath(terminalGroupId, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void SaveFile(Guid terminalGroupId, string fileName, string content)
        {
            var path = GetPath(terminalGroupId, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private string GetPath(Guid terminalGroupId, string fileName) =>
            Path.Combine(_folder, terminalGroupId.ToString(), Path.GetFileName(fileName));
    }
}
