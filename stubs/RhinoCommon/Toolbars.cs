// Stand-in for RhinoCommon's toolbar types: not Rhino itself. Opening reads a .rui file's id and the names
// of its toolbar groups; a shown group is only marked visible, since there is no window to draw it in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Rhino.UI
{
    public sealed class ToolbarFileCollection : List<ToolbarFile>
    {
        public ToolbarFile FindByPath(string path) => Find(file => file.Path == System.IO.Path.GetFullPath(path));

        /// <summary>Opens the .rui file; null when it is not a readable toolbar file.</summary>
        public ToolbarFile Open(string path)
        {
            try
            {
                var root = XDocument.Load(path).Root;
                var groups = root.Descendants("tool_bar_group")
                    .Select(group => new ToolbarGroup((string)group.Element("text")?.Elements().FirstOrDefault()))
                    .ToList();
                var file = new ToolbarFile(this, System.IO.Path.GetFullPath(path), Guid.Parse((string)root.Attribute("guid")), groups);
                Add(file);
                return file;
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is ArgumentNullException)
            {
                return null;
            }
        }
    }

    public sealed class ToolbarFile
    {
        private readonly ToolbarFileCollection owner;
        private readonly List<ToolbarGroup> groups;

        internal ToolbarFile(ToolbarFileCollection owner, string path, Guid id, List<ToolbarGroup> groups)
        {
            this.owner = owner;
            this.groups = groups;
            Path = path;
            Id = id;
        }

        public string Path { get; }
        public Guid Id { get; }
        public int GroupCount => groups.Count;

        public ToolbarGroup GetGroup(string name) => groups.Find(group => group.Name == name);
        public ToolbarGroup GetGroup(int index) => index >= 0 && index < groups.Count ? groups[index] : null;
        public bool Close(bool prompt) => owner.Remove(this);
    }

    public sealed class ToolbarGroup
    {
        internal ToolbarGroup(string name) { Name = name; }

        public string Name { get; }
        public bool Visible { get; set; }
    }
}
