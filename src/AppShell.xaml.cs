/*
 * Top-level shell whose whole content comes from its XAML through InitializeComponent.
 */
namespace Tempores;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
