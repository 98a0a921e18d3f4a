#pragma warning disable 1591

namespace CalraTro
{
	/// <summary>
	///  All resource IDs for app development
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
	public partial class Resource
	{

		/// <summary>
		///  Auto generated class to support Xamarin.Forms ResourceId for source code backwards compatibility.
		/// </summary>
		[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.dll", "5.0.0.0")]
		public partial class Id
		{
		}
	}
}
#pragma warning restore 1591
