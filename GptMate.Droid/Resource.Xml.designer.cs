namespace GptMate.Droid {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
    public partial class Resource {
        /// <summary>Wrapper class for int array resources</summary>
        public partial class Styleable {
            /// <summary>Makes sure static fields are initialized without accessing any other members</summary>
            private Styleable() {
            }
        }
        
        /// <summary>Wrapper class for xml resources</summary>
        public partial class Xml {
            static Xml() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            /// <summary>Makes sure static fields are initialized without accessing any other members</summary>
            private Xml() {
            }
            
            // aapt resource value: 0x7f110000
            public const int image_share_filepaths = 2131820544;
            
            // aapt resource value: 0x7f110001
            public const int standalone_badge = 2131820545;
            
            // aapt resource value: 0x7f110002
            public const int standalone_badge_gravity_bottom_end = 2131820546;
            
            // aapt resource value: 0x7f110003
            public const int standalone_badge_gravity_bottom_start = 2131820547;
            
            // aapt resource value: 0x7f110004
            public const int standalone_badge_gravity_top_start = 2131820548;
            
            // aapt resource value: 0x7f110005
            public const int standalone_badge_offset = 2131820549;
            
            // aapt resource value: 0x7f110006
            public const int xamarin_essentials_fileprovider_file_paths = 2131820550;
        }
    }
}
