using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace SMPDiag.Properties
{
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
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
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager("SMPDiag.Properties.Resources", typeof(Resources).Assembly);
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

        private static Bitmap GetBitmap(string name)
        {
            return (Bitmap)ResourceManager.GetObject(name, resourceCulture);
        }

        internal static string AgentBlackList
        {
            get { return ResourceManager.GetString("AgentBlackList", resourceCulture); }
        }

        internal static Bitmap bottomTile
        {
            get { return GetBitmap("bottomTile"); }
        }

        internal static Bitmap button1
        {
            get { return GetBitmap("button1"); }
        }

        internal static Bitmap buttonBackground
        {
            get { return GetBitmap("buttonBackground"); }
        }

        internal static Bitmap buttonhover
        {
            get { return GetBitmap("buttonhover"); }
        }

        internal static Bitmap Corner_Icon
        {
            get { return GetBitmap("Corner_Icon"); }
        }

        internal static Bitmap delete
        {
            get { return GetBitmap("delete"); }
        }

        internal static Bitmap Diag_Tool_Logo
        {
            get { return GetBitmap("Diag_Tool_Logo"); }
        }

        internal static Bitmap error
        {
            get { return GetBitmap("error"); }
        }

        internal static Bitmap Gear
        {
            get { return GetBitmap("Gear"); }
        }

        internal static Bitmap max_Default
        {
            get { return GetBitmap("max_Default"); }
        }

        internal static Bitmap Max_Glow
        {
            get { return GetBitmap("Max_Glow"); }
        }

        internal static Bitmap min_Default
        {
            get { return GetBitmap("min_Default"); }
        }

        internal static Bitmap Min_Glow
        {
            get { return GetBitmap("Min_Glow"); }
        }

        internal static Bitmap Question_Default
        {
            get { return GetBitmap("Question_Default"); }
        }

        internal static Bitmap Question_Glow
        {
            get { return GetBitmap("Question_Glow"); }
        }

        internal static Bitmap Right_Tile
        {
            get { return GetBitmap("Right_Tile"); }
        }

        internal static Bitmap rightTile
        {
            get { return GetBitmap("rightTile"); }
        }

        internal static Bitmap Save_Button_Default
        {
            get { return GetBitmap("Save_Button_Default"); }
        }

        internal static Bitmap Save_Glow
        {
            get { return GetBitmap("Save_Glow"); }
        }

        internal static Bitmap search
        {
            get { return GetBitmap("search"); }
        }

        internal static Bitmap skin
        {
            get { return GetBitmap("skin"); }
        }

        internal static Bitmap SQL
        {
            get { return GetBitmap("SQL"); }
        }

        internal static Bitmap StatusModified
        {
            get { return GetBitmap("StatusModified"); }
        }

        internal static Bitmap StatusNormal
        {
            get { return GetBitmap("StatusNormal"); }
        }

        internal static string VMDuplicateResourceKey
        {
            get { return ResourceManager.GetString("VMDuplicateResourceKey", resourceCulture); }
        }

        internal static Bitmap X_Default
        {
            get { return GetBitmap("X_Default"); }
        }

        internal static Bitmap X_Glow
        {
            get { return GetBitmap("X_Glow"); }
        }
    }
}
