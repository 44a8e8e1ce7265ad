/*
 * Declares an item contract that raises property-change notifications and can be refreshed.
 */
using System.ComponentModel;

namespace App.Core;

public interface IObservableItem : INotifyPropertyChanged { void Refresh(); }
