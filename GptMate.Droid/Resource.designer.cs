using System.CodeDom.Compiler;
using Android.Runtime;
using System.Runtime.CompilerServices;


namespace GptMate.Droid {
	[GeneratedCode ("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource {
		static Resource () {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues ();
		}
	}
}
