using BelraBex;
namespace MelroTor
{
	/// <summary>
	/// Abstract base for QCM actions; it adds nothing to LabAction.
	/// </summary>
	public abstract partial class QCMAction
	{
	} 
}
