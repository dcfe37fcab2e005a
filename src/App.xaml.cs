using System.Windows;

namespace SpeechTranscriberWPF;

/// <summary>The start: opens MainWindow, which loads the theme dictionaries itself.</summary>
public partial class App : Application
{
}
