using System;
using MyDownloader.Extension.Video;

namespace MyDownloader.Core
{
    /// <summary>
    /// Holds the program's application, created with every extension the program has.
    /// </summary>
    public class AppManager
    {
        #region Public Fields

        public static readonly AppManager Instance = new AppManager();

        #endregion

        #region Properties

        public App Application { get; private set; }

        #endregion

        #region Constructors

        private AppManager()
        {
            Application = new App(new VideoDownloadExtension());
        }

        #endregion
    }

    public class App
    {
        #region Fields

        private readonly object[] extensions;

        #endregion

        #region Constructors

        public App(params object[] extensions)
        {
            this.extensions = extensions;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the extension of the given type, or null when the application holds none.
        /// </summary>
        public object GetExtensionByType(Type type)
        {
            foreach (var extension in extensions)
            {
                if (type.IsInstanceOfType(extension))
                {
                    return extension;
                }
            }
            return null;
        }

        #endregion
    }
}
