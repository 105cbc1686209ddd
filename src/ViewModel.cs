using System.Collections.Generic;

namespace DorriRen;

public class ViewModel
{
    public List<int> Versions { get; } = new();

    public bool IsInstalled { get; set; }

    public bool SuccessInstalled { get; set; }

    public bool NotInProcess { get; set; }

    public string ErrorText { get; set; } = string.Empty;
}
