/*
 * Holds bindable state made of a list of integers, three flags and an error string, with every
 * property setter routing through one helper that stores the value and raises PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorriRen;

public class ViewModel : INotifyPropertyChanged
{
    private string _errorText = string.Empty;
    private bool _isInstalled;
    private bool _notInProcess;
    private bool _successInstalled;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Get-only and a plain List, so adding or removing items raises no change notification.
    /// </summary>
    public List<int> Versions { get; } = new();

    public bool IsInstalled
    {
        get => _isInstalled;
        set => Set(ref _isInstalled, value);
    }

    public bool SuccessInstalled
    {
        get => _successInstalled;
        set => Set(ref _successInstalled, value);
    }

    public bool NotInProcess
    {
        get => _notInProcess;
        set => Set(ref _notInProcess, value);
    }

    public string ErrorText
    {
        get => _errorText;
        set => Set(ref _errorText, value);
    }

    /// <summary>
    /// CallerMemberName fills name with the calling property, so setting IsInstalled raises the
    /// event for "IsInstalled"; it fires even when the value is unchanged.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        field = value;
        // The null-conditional call skips raising when no handler is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
