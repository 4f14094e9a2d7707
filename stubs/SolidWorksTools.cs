// Stand-in for SolidWorksTools, the helper library of the SolidWorks API SDK: the add-in attribute
// and BitmapHandler, which writes an embedded resource to a file and deletes its files on Dispose.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SolidWorksTools
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SwAddinAttribute : Attribute
    {
        public string Description { get; set; }
        public string Title { get; set; }
        public bool LoadAtStartup { get; set; }
    }
}

namespace SolidWorksTools.File
{
    public class BitmapHandler : IDisposable
    {
        private readonly List<string> _files = new List<string>();

        /// <summary>Writes the named embedded resource of the assembly to a temporary file and returns its path.</summary>
        public string CreateFileFromResourceBitmap(string resourceName, Assembly assembly)
        {
            using (var resource = assembly.GetManifestResourceStream(resourceName))
            {
                if (resource == null) return "";
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(resourceName));
                using (var file = System.IO.File.Create(path)) resource.CopyTo(file);
                _files.Add(path);
                return path;
            }
        }

        public void Dispose()
        {
            foreach (var path in _files)
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            _files.Clear();
        }
    }
}
