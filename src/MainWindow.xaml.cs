/*
 * Loads a 3D mesh from a file and shows it with an orbit camera that the user can rotate, pan and
 * zoom. A file can come from the first command-line argument, drag-and-drop or the open dialog.
 * Open reads and builds the scene on a worker thread, then centres the camera on the model's
 * bounding box. Every navigation path changes the yaw, pitch, distance and target fields and then
 * calls UpdateCamera, which recomputes the camera and the key light from them. With --snapshot,
 * the window is saved as a PNG and closed after a load attempt.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace ModelViewer;

public partial class MainWindow : Window
{
    private double _distance = 100;
    /// <summary>
    /// Degrees. Yaw turns around the Z axis and pitch is the elevation above the XY plane, as
    /// UpdateCamera reads them.
    /// </summary>
    private double _yaw = -60, _pitch = 30; // Grad
    private Point3D _target = new(0, 0, 0);
    /// <summary>
    /// Half the bounding-box diagonal. It scales fitting, zoom limits and clip planes.
    /// </summary>
    private double _radius = 50;
    private Point _last;
    /// <summary>
    /// Null while no drag is in progress.
    /// </summary>
    private MouseButton? _dragButton;
    /// <summary>
    /// Each Open increments this and later compares its own copy, so results from a load that has
    /// been superseded are dropped.
    /// </summary>
    private int _loadId;
    private string? _snapshotPath; // --snapshot <datei> für Prüfung ohne Menschen

    public MainWindow()
    {
        InitializeComponent();
        Host.MouseDown += Host_MouseDown;
        Host.MouseUp += (_, _) => { _dragButton = null; Host.ReleaseMouseCapture(); };
        Host.MouseMove += Host_MouseMove;
        // One notch forward divides the distance by 1.15 and one notch back multiplies it, e.g.
        // 100 becomes about 86.96.
        Host.MouseWheel += (_, e) => { _distance *= e.Delta > 0 ? 1 / 1.15 : 1.15; ClampDistance(); UpdateCamera(); };
        // PreviewKeyDown is used so the window sees keys before a focused child control handles
        // them.
        PreviewKeyDown += Window_KeyDown;

        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) Open(f[0]);
        };

        Loaded += (_, _) =>
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--snapshot");
            // i > 0 skips the executable path at index 0, and the flag needs a following argument.
            if (i > 0 && i + 1 < args.Length) _snapshotPath = args[i + 1];
            // Only args[1] is tried as a model file.
            if (args.Length > 1 && File.Exists(args[1])) Open(args[1]);
        };
        UpdateCamera();
    }

    private async void Open(string path)
    {
        int id = ++_loadId;
        Hint.Text = $"Lade {Path.GetFileName(path)} …";
        Hint.Visibility = Visibility.Visible;
        ModelHolder.Content = null;
        InfoPanel.Visibility = Visibility.Collapsed;
        TitleText.Text = Path.GetFileName(path);
        Title = $"{Path.GetFileName(path)} – 3D-Modellanzeige";

        try
        {
            // Parsing and scene building run on the thread pool so the UI stays responsive.
            var (model, group, stats) = await Task.Run(() =>
            {
                var m = MeshLoader.Load(path);
                var (g, s) = SceneBuilder.Build(m);
                return (m, g, s);
            });
            if (id != _loadId) return; // zwischenzeitlich eine andere Datei geöffnet

            // An empty mesh is reported through the catch block like any other load error.
            if (stats.Triangles == 0)
                throw new InvalidDataException("Die Datei enthält keine Dreiecke.");

            ModelHolder.Content = group;
            Hint.Visibility = Visibility.Collapsed;

            var b = stats.Bounds;
            // Target is the box centre, e.g. X 10 with SizeX 20 gives 20.
            _target = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
            // The 0.001 floor keeps the camera distance above zero for degenerate models.
            _radius = Math.Max(0.001, new Vector3D(b.SizeX, b.SizeY, b.SizeZ).Length / 2);
            SetView("iso");

            InfoList.ItemsSource = BuildInfo(path, model, stats);
            InfoPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            if (id != _loadId) return;
            Hint.Text = $"„{Path.GetFileName(path)}“ kann nicht geöffnet werden.\n{ex.Message}";
        }

        // Reached after both success and failure, unless a newer load superseded this one.
        if (_snapshotPath is not null) await SaveSnapshotAndExit(_snapshotPath);
    }

    private async Task SaveSnapshotAndExit(string file)
    {
        // Waits until the dispatcher is idle, so layout and rendering have settled before capture.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        var e = (FrameworkElement)Content;
        // Size is taken in device-independent units at 96 DPI.
        var rtb = new RenderTargetBitmap((int)e.ActualWidth, (int)e.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        // The window background is painted first, because the content alone would leave those
        // areas transparent.
        using (var dc = dv.RenderOpen()) dc.DrawRectangle(Background, null, new Rect(0, 0, e.ActualWidth, e.ActualHeight));
        rtb.Render(dv);
        rtb.Render(e);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using (var s = File.Create(file)) enc.Save(s);
        Close();
    }

    /// <summary>
    /// Volume converts mm³ to cm³ (/1000) and area converts mm² to cm² (/100). Weight is cm³ × 1.24
    /// in grams, e.g. 10000 mm³ gives 10 cm³ and "≈ 12 g".
    /// </summary>
    private static List<KeyValuePair<string, string>> BuildInfo(string path, LoadedModel model, ModelStats s)
    {
        var b = s.Bounds;
        return [
            new("Datei", Path.GetFileName(path)),
            new("Format", model.Format),
            new("Dateigröße", FormatSize(new FileInfo(path).Length)),
            new("Objekte", model.ObjectCount.ToString(De)),
            new("Dreiecke", s.Triangles.ToString("N0", De)),
            new("Größe (X×Y×Z)", $"{FormatNumber(b.SizeX)} × {FormatNumber(b.SizeY)} × {FormatNumber(b.SizeZ)} mm"),
            new("Volumen", FormatNumber(s.VolumeMm3 / 1000) + " cm³"),
            new("Oberfläche", FormatNumber(s.AreaMm2 / 100) + " cm²"),
            new("PLA-Gewicht (100 %)", "≈ " + FormatNumber(s.VolumeMm3 / 1000 * 1.24, "0") + " g"),
        ];
    }

    /// <summary>
    /// The de-DE culture gives comma decimals, e.g. 1536 bytes becomes "1,5 KB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", De) + " KB",
        _ => (bytes / 1048576.0).ToString("0.##", De) + " MB",
    };

    /// <summary>
    /// Unknown names, including "iso", fall to the default (-60, 30). Top and bottom stop at
    /// ±89.9°, the same limit that dragging and the arrow keys enforce.
    /// </summary>
    private void SetView(string name)
    {
        (_yaw, _pitch) = name switch
        {
            "front" => (-90.0, 0.0),
            "back" => (90.0, 0.0),
            "right" => (0.0, 0.0),
            "left" => (180.0, 0.0),
            "top" => (-90.0, 89.9),
            "bottom" => (-90.0, -89.9),
            _ => (-60.0, 30.0),
        };
        Fit();
    }

    private void Fit()
    {
        // Half of the horizontal field of view in radians, as WPF's FieldOfView is horizontal.
        // Before layout, an aspect of 1.5 is assumed.
        double fovH = Cam.FieldOfView / 2 * Math.PI / 180;
        double aspect = Host.ActualWidth > 0 && Host.ActualHeight > 0 ? Host.ActualWidth / Host.ActualHeight : 1.5;
        double fovV = Math.Atan(Math.Tan(fovH) / aspect);
        // Fits the bounding sphere into the narrower half-angle with a 5% margin. With a 45° FOV
        // and aspect 1.5, fovV is about 15.4°, so radius 50 gives about 197.
        _distance = _radius / Math.Sin(Math.Min(fovV, fovH)) * 1.05;
        UpdateCamera();
    }

    /// <summary>
    /// Zoom is limited to between 5% and 200× the radius, e.g. 2.5 to 10000 for radius 50.
    /// </summary>
    private void ClampDistance() => _distance = Math.Clamp(_distance, _radius * 0.05, _radius * 200);

    private void UpdateCamera()
    {
        double yaw = _yaw * Math.PI / 180, pitch = _pitch * Math.PI / 180;
        // Unit vector from the target towards the camera, with Z as up.
        var dir = new Vector3D(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));
        var pos = _target + dir * _distance;
        Cam.Position = pos;
        Cam.LookDirection = _target - pos;
        // The near plane sits just in front of the bounding sphere but never below 1% of the
        // distance, so it stays positive when the camera is inside the model.
        Cam.NearPlaneDistance = Math.Max(_distance - _radius * 1.5, _distance * 0.01);
        Cam.FarPlaneDistance = _distance + _radius * 4;
        // The light follows the view direction, tilted downward.
        KeyLight.Direction = -dir + new Vector3D(0, 0, -0.6); // Licht kommt von schräg oben
    }

    // ---------------- Navigation ----------------

    private void Host_MouseDown(object s, MouseButtonEventArgs e)
    {
        // A left double-click refits the view and does not start a drag.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2) { Fit(); return; }
        _dragButton = e.ChangedButton;
        _last = e.GetPosition(Host);
        // Capture keeps move and up events coming when the cursor leaves the viewport.
        Host.CaptureMouse();
    }

    private void Host_MouseMove(object s, MouseEventArgs e)
    {
        if (_dragButton is not { } btn) return;
        var p = e.GetPosition(Host);
        double dx = p.X - _last.X, dy = p.Y - _last.Y;
        _last = p;

        // Middle or right buttons, or Shift with the left button, pan. Otherwise the drag orbits.
        bool pan = btn is MouseButton.Middle or MouseButton.Right || (btn == MouseButton.Left && (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        if (pan)
        {
            var view = Cam.LookDirection; view.Normalize();
            // The cross product with world Z is near zero when looking straight up or down, so X
            // is used instead.
            var right = Vector3D.CrossProduct(view, new Vector3D(0, 0, 1));
            if (right.LengthSquared < 1e-9) right = new Vector3D(1, 0, 0);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, view);
            // Visible width at the target depth is 2·d·tan(FOV/2). Dividing it by the viewport
            // width maps pixels to world units, and Max(1) avoids division by zero.
            double worldPerPixel = 2 * _distance * Math.Tan(Cam.FieldOfView / 2 * Math.PI / 180) / Math.Max(1, Host.ActualWidth);
            // The target moves against the drag so the model follows the cursor.
            _target += (-dx * right + dy * up) * worldPerPixel;
        }
        else
        {
            // 0.4° per pixel. Dragging right lowers the yaw.
            _yaw -= dx * 0.4;
            _pitch = Math.Clamp(_pitch + dy * 0.4, -89.9, 89.9);
        }
        UpdateCamera();
    }

    private void OpenDialog()
    {
        var d = new OpenFileDialog { Filter = "3D-Modelle (*.stl;*.3mf)|*.stl;*.3mf|Alle Dateien|*.*" };
        if (d.ShowDialog(this) == true) Open(d.FileName);
    }

    private void Window_KeyDown(object s, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        switch (e.Key)
        {
            case Key.O when ctrl: OpenDialog(); break;
            case Key.D0:
            case Key.NumPad0: SetView("iso"); break;
            case Key.D1:
            // With Ctrl held, the digit keys pick the opposite view.
            case Key.NumPad1: SetView(ctrl ? "back" : "front"); break;
            case Key.D3:
            case Key.NumPad3: SetView(ctrl ? "left" : "right"); break;
            case Key.D7:
            case Key.NumPad7: SetView(ctrl ? "bottom" : "top"); break;
            case Key.F: Fit(); break;
            case Key.I: Info_Click(this, e); break;
            case Key.Left: _yaw += 15; UpdateCamera(); break;
            case Key.Right: _yaw -= 15; UpdateCamera(); break;
            case Key.Up: _pitch = Math.Min(89.9, _pitch + 15); UpdateCamera(); break;
            case Key.Down: _pitch = Math.Max(-89.9, _pitch - 15); UpdateCamera(); break;
            case Key.Add:
            case Key.OemPlus: _distance /= 1.2; ClampDistance(); UpdateCamera(); break;
            case Key.Subtract:
            case Key.OemMinus: _distance *= 1.2; ClampDistance(); UpdateCamera(); break;
            case Key.Escape: Close(); break;
            default:
                // Unhandled keys return before Handled is set, so they still reach controls.
                return;
        }
        e.Handled = true;
    }

    private void Open_Click(object s, RoutedEventArgs e) => OpenDialog();
    private void Fit_Click(object s, RoutedEventArgs e) => Fit();
    /// <summary>
    /// View buttons carry the view name in their Tag.
    /// </summary>
    private void View_Click(object s, RoutedEventArgs e) => SetView((string)((FrameworkElement)s).Tag);

    private void Info_Click(object s, RoutedEventArgs e)
    {
        // Info toggling is ignored while no model is shown.
        if (ModelHolder.Content is null) return;
        InfoPanel.Visibility = InfoPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// All displayed numbers use German formatting.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    internal static string FormatNumber(double v, string fmt = "0.##") => v.ToString(fmt, De);
}
