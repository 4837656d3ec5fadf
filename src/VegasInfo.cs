using Sony.Vegas;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// Provides basic Vegas information.
	/// </summary>
    public class VegasInfo
	{
        /// <summary>
        /// Vegas application and project.
        /// </summary>
        private static Vegas vegas;

		/// <summary>
		/// The script file being executed.
		/// </summary>
        private static string scriptFile = null;
        private static ProjectInfo projectInfo = null;

        /// <summary>
        /// Constructor - provide Vegas object and name of script.
        /// </summary>
        /// <param name="vegas">Vegas object from script.</param>
        /// <param name="scriptFile">Path to script file, used to generated log.</param>
        public VegasInfo(Vegas vegas, string scriptFile)
        {
            // Stored in static fields, so creating another VegasInfo replaces the editor and
            // script for every user of this class.
            VegasInfo.vegas = vegas;
            VegasInfo.scriptFile = scriptFile;
        }

        /// <summary>
        /// Vegas interface object.
        /// </summary>
        /// <value>Vegas interface object.</value>
        public static Vegas Vegas
        {
            get { return vegas; }
        }

        /// <summary>
        /// The editor's title, which its dialogs carry.
        /// </summary>
        /// <value>"Sony Vegas " and the editor's version.</value>
        public static string Title
        {
            get { return "Sony Vegas " + vegas.Version; }
        }

        /// <summary>
        /// Name of script file.
        /// </summary>
        /// <value>Path to script file.</value>
        public static string ScriptFile
        {
            get { return scriptFile; }
        }

        /// <summary>
        /// Convenience object to access project information.
        /// </summary>
        /// <value></value>
        public static ProjectInfo ProjectInfo
        {
            get {
                // Created on first access and then shared. It is not reset when a new VegasInfo is
                // constructed.
                if (projectInfo == null) {
                    projectInfo = new ProjectInfo();
                }
                return projectInfo; }
        }
	}
}
