namespace ElveVel.Executor.SolidWorks
{
	public sealed partial class SwInspector
	{
	}
}
