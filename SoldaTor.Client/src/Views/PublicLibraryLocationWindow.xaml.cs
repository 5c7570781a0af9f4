using SoldaTor.Infrastructure.CloudLibraries;
using System.Windows;

namespace SoldaTor.Client.Views;

/// <summary>
/// Prompt offering three ways to resolve the public library location.  The
/// selected action is handed back to the caller through <see cref="Choice"/>.
/// </summary>
public partial class PublicLibraryLocationWindow
{
    public PublicLibraryLocationWindow(PublicLibraryLocationPrompt prompt)
    {
        InitializeComponent();
        DataContext = prompt;
    }

    public PublicLibraryLocationChoice Choice { get; private set; }

    private void OnPrimaryAction(object sender, RoutedEventArgs e)
    {
        // "Continue" takes whichever choice the prompt offers as primary. Cancel leaves
        // DialogResult false and Choice at its default.
        Select(((PublicLibraryLocationPrompt)DataContext).PrimaryChoice);
    }

    private void OnStartEmpty(object sender, RoutedEventArgs e)
    {
        Select(PublicLibraryLocationChoice.StartEmpty);
    }

    private void OnChooseAgain(object sender, RoutedEventArgs e)
    {
        Select(PublicLibraryLocationChoice.ChooseAgain);
    }

    private void Select(PublicLibraryLocationChoice choice)
    {
        Choice = choice;
        // Setting DialogResult closes the modal prompt and makes ShowDialog return true.
        DialogResult = true;
    }
}
