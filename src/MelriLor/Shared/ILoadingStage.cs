/*
 * Exposes whether a stage has loaded, with property change notifications.
 */
using System.ComponentModel;

namespace MelriLor.Shared
{
public interface ILoadingStage : INotifyPropertyChanged
	{
	bool IsLoaded { get; }
	}
}
