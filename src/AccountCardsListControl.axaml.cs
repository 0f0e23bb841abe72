using Avalonia.Controls;
using SukiUI.Controls;

namespace Steam_Card_Farmer;

public partial class MainWindow : SukiWindow
{
}
