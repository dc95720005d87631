/*
 * Observable model of one diagnostic check's name, description, status and detail, with a display
 * glyph and colour derived from Status so views can bind them directly.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PSMan.UI.ViewModels;

public partial class DiagnosticCheck : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    private CheckStatus _status;
    public CheckStatus Status
    {
        get => _status;
        set
        {
            // StatusIcon and StatusColor follow Status, so bindings to them are told as well.
            if (!SetProperty(ref _status, value)) return;
            OnPropertyChanged(nameof(StatusIcon));
            OnPropertyChanged(nameof(StatusColor));
        }
    }

    private string _detail;
    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    /// <summary>
    /// Any status other than the four listed falls through to the hollow circle.
    /// </summary>
    public string StatusIcon => Status switch
    {
        CheckStatus.Pass    => "✓",
        CheckStatus.Fail    => "✗",
        CheckStatus.Warning => "⚠",
        CheckStatus.Running => "●",
        _                   => "○",
    };

    /// <summary>
    /// Hex colour strings paired case by case with StatusIcon; the grey fallback covers any other
    /// status.
    /// </summary>
    public string StatusColor => Status switch
    {
        CheckStatus.Pass    => "#a6e3a1",
        CheckStatus.Fail    => "#f38ba8",
        CheckStatus.Warning => "#fab387",
        CheckStatus.Running => "#89dceb",
        _                   => "#585b70",
    };
}
