#pragma warning disable 1591

namespace SydaTia.My
{
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "10.0.0.0")]
	internal class MyApplication : global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase
	{
	}
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "10.0.0.0")]
	internal class MyComputer : global::Microsoft.VisualBasic.Devices.Computer
	{
		[global::System.Diagnostics.DebuggerHiddenAttribute()]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public MyComputer() : base()
		{
		}
	}
	[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "10.0.0.0")]
	internal static class MyProject
	{
		internal static readonly MyApplication Application = new MyApplication();
		internal static readonly MyComputer Computer = new MyComputer();
	}
}

#pragma warning restore 1591
