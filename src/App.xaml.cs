using System.Windows;

namespace ModelViewer;

public partial class App : Application { }
