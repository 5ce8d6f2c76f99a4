namespace Microsoft.StyleCop
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    internal class LogStrings
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal LogStrings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("Microsoft.StyleCop.LogStrings", typeof(LogStrings).Assembly);
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }

            set
            {
                resourceCulture = value;
            }
        }

        internal static string AttemptingToLoadAddInInitializationXmlFromPath
        {
            get
            {
                return ResourceManager.GetString("AttemptingToLoadAddInInitializationXmlFromPath", resourceCulture);
            }
        }

        internal static string CouldNotFildAddInInitializationXml
        {
            get
            {
                return ResourceManager.GetString("CouldNotFildAddInInitializationXml", resourceCulture);
            }
        }

        internal static string CreatingAnInstanceOfType
        {
            get
            {
                return ResourceManager.GetString("CreatingAnInstanceOfType", resourceCulture);
            }
        }

        internal static string DiscoveredSourceAnalyzerType
        {
            get
            {
                return ResourceManager.GetString("DiscoveredSourceAnalyzerType", resourceCulture);
            }
        }

        internal static string DiscoveredSourceParserType
        {
            get
            {
                return ResourceManager.GetString("DiscoveredSourceParserType", resourceCulture);
            }
        }

        internal static string FailedToLoadAddInInitializationXml
        {
            get
            {
                return ResourceManager.GetString("FailedToLoadAddInInitializationXml", resourceCulture);
            }
        }

        internal static string LoadAddInsFromPath
        {
            get
            {
                return ResourceManager.GetString("LoadAddInsFromPath", resourceCulture);
            }
        }

        internal static string LoadingAssembly
        {
            get
            {
                return ResourceManager.GetString("LoadingAssembly", resourceCulture);
            }
        }

        internal static string TheTypeDoesNotContainTheStyleCopAddInAttribute
        {
            get
            {
                return ResourceManager.GetString("TheTypeDoesNotContainTheStyleCopAddInAttribute", resourceCulture);
            }
        }
    }
}
