/*
 * Each folder is computed once in the constructor by joining a fixed subfolder name to the root,
 * so root /draveza gives DravezaData as /draveza/data.
 */
using System.IO;

namespace draveza.toolkit
{
    /// <summary>
    /// The installation's folders under one root: app, configuration, data, static and tools.
    /// </summary>
    public class PathProvider : IPathProvider
    {
        public PathProvider(string root)
        {
            Root = root;
            DravezaApp = Path.Combine(root, "app");
            DravezaConfiguration = Path.Combine(root, "configuration");
            DravezaData = Path.Combine(root, "data");
            DravezaStatic = Path.Combine(root, "static");
            DravezaTools = Path.Combine(root, "tools");
        }

        /// <summary>
        /// The properties are settable, so changing Root later does not move the other folders,
        /// which were fixed in the constructor.
        /// </summary>
        public string Root { get; set; }
        public string DravezaApp { get; set; }
        public string DravezaConfiguration { get; set; }
        public string DravezaData { get; set; }
        public string DravezaStatic { get; set; }
        public string DravezaTools { get; set; }
    }
}
