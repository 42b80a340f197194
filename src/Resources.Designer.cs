using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace ALDEFEN.MinID.Cmd
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    var temp = new ResourceManager("ALDEFEN.MinID.Cmd.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string ConsumerPath
        {
            get { return ResourceManager.GetString("ConsumerPath", resourceCulture); }
        }

        internal static string PROPERTIES
        {
            get { return ResourceManager.GetString("PROPERTIES", resourceCulture); }
        }

        internal static string SLOPath
        {
            get { return ResourceManager.GetString("SLOPath", resourceCulture); }
        }

        internal static string SPMETA
        {
            get { return ResourceManager.GetString("SPMETA", resourceCulture); }
        }
    }
}
