/*
 * Builds and animates a block-style character in a WPF 3D viewport, and keeps a locked, in-memory
 * table of cosmetic access and prices. The constructor loads a 64-pixel-wide skin layout (or an
 * integer multiple of it) and assembles body, legs, head and arms from Box and Shell. Box cuts
 * each face's texture through Face, and Face turns faces with fully transparent pixels into
 * per-pixel quads. A round pedestal sits under the feet. Start hooks CompositionTarget.Rendering
 * so that each frame calls Pose, easing the head toward angles stored by LookAt; Stop unhooks it.
 * ClientCosmetics builds a new table in Refresh and swaps it in under Sync, which every reader
 * also takes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Coastal;

/// <summary>
/// The model uses skin pixels as world units, with the feet at y=0: legs cover y 0..12, body
/// 12..24, and the head sits on the neck at y 24..32.
/// </summary>
internal sealed class CharacterScene : Viewport3D
{
    private readonly EventHandler renderFrame;
    private bool rendering;
    private readonly BitmapSource skin;
    /// <summary>
    /// Stopwatch time of the previous Pose call, so each frame can compute how much time has passed
    /// since the last one.
    /// </summary>
    private double lastPoseSeconds;
    /// <summary>
    /// Head angles in degrees, set by LookAt, that each rendered frame eases toward.
    /// </summary>
    private double targetYaw, targetPitch;
    private readonly AxisAngleRotation3D headYaw = new(new Vector3D(0, 1, 0), 0);
    private readonly AxisAngleRotation3D headPitch = new(new Vector3D(1, 0, 0), 0);
    private readonly AxisAngleRotation3D leftArm = new(new Vector3D(1, 0, 0), 0);
    private readonly AxisAngleRotation3D rightArm = new(new Vector3D(1, 0, 0), 0);
    /// <summary>
    /// Paused while stopped, so a restart continues from the same time instead of jumping ahead.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    public CharacterScene(string? skinPath = null)
    {
        IsHitTestVisible = false;
        ClipToBounds = false;
            // The camera sits at (26,24,72) and looks along (-26,-10,-72), which aims it at
            // (0,14,0), roughly mid-body. The view is 27 units wide.
            Camera = new OrthographicCamera(new Point3D(26, 24, 72), new Vector3D(-26, -10, -72), new Vector3D(0, 1, 0), 27);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the bitmap is complete before it is
        // frozen and cropped.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(skinPath ?? "pack://application:,,,/Assets/steve-skin.png");
        image.EndInit();
        skin = image;
        skin.Freeze();

        Model3DGroup model = new();
        model.Children.Add(new AmbientLight(Color.FromRgb(160, 160, 160)));
        model.Children.Add(new DirectionalLight(Color.FromRgb(130, 130, 130), new Vector3D(-1, -2, -3)));
        model.Children.Add(new DirectionalLight(Color.FromRgb(55, 65, 75), new Vector3D(2, -1, 1)));
        model.Children.Add(Cylinder());
        // Box takes size, skin texture origin (u,v) and world center. The body is 8×12×4 centered
        // at y=18, and its overlay layer uses the skin at (16,32).
        model.Children.Add(Box(8, 12, 4, 16, 16, 0, 18, 0));
        model.Children.Add(Shell(8, 12, 4, 16, 32, 0, 18, 0));
        model.Children.Add(Box(4, 12, 4, 0, 16, -2, 6, 0));
        model.Children.Add(Box(4, 12, 4, 16, 48, 2, 6, 0));
        model.Children.Add(Shell(4, 12, 4, 0, 32, -2, 6, 0));
        model.Children.Add(Shell(4, 12, 4, 0, 48, 2, 6, 0));
        // The head box is centered at y=4, so its local origin is the bottom of the head. After
        // the translation that point is the neck at y=24, which makes the neck the pivot.
        Model3DGroup head = Box(8, 8, 8, 0, 0, 0, 4, 0);
        head.Children.Add(Shell(8, 8, 8, 32, 0, 0, 4, 0));
        // Children apply in order: pitch, then yaw, then the move up to the neck.
        Transform3DGroup transform = new();
        transform.Children.Add(new RotateTransform3D(headPitch));
        transform.Children.Add(new RotateTransform3D(headYaw));
        transform.Children.Add(new TranslateTransform3D(0, 24, 0));
        head.Transform = transform;
        model.Children.Add(head);
        model.Children.Add(Arm(-6, 40, 16, rightArm));
        model.Children.Add(Arm(6, 32, 48, leftArm));
        Children.Add(new ModelVisual3D { Content = model });
        renderFrame = (_, _) =>
        {
            var window = Window.GetWindow(this);
            // A null window does not block the frame. Time keeps running while frames are skipped,
            // and Pose's 0.05 s clamp stops the head from jumping when frames resume.
            if (!IsVisible || window is not null && (window.WindowState == WindowState.Minimized || window.IsActive == false))
            {
                return;
            }
            Pose(elapsed.Elapsed.TotalSeconds, targetYaw, targetPitch, true);
        };
        Unloaded += (_, _) => Stop();
    }
    public void Start()
    {
        // When the system turns off client-area animation, rendering is never hooked up and the
        // head keeps whatever pose it last had.
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }
        if (rendering) return;
        // A second Start call returns early, so the handler is never added twice. Resetting
        // lastPoseSeconds to the paused stopwatch time makes the first frame's delta small.
        rendering = true; lastPoseSeconds = elapsed.Elapsed.TotalSeconds;
        elapsed.Start(); CompositionTarget.Rendering += renderFrame;
    }
    public void Stop()
    {
        // Unhooks only when hooked, so calling Stop repeatedly or before Start is harmless.
        if (rendering) CompositionTarget.Rendering -= renderFrame;
        rendering = false; elapsed.Stop();
    }
    public void LookAt(double x, double y)
    {
        // Inputs are clamped to -1..1 and mapped to ±18° yaw and ±10° pitch. For example, x=0.5
        // gives 9° and x=3 gives 18°.
        targetYaw = Math.Clamp(x, -1, 1) * 18;
        targetPitch = Math.Clamp(y, -1, 1) * 10;
    }
    public void Pose(double seconds, double yaw, double pitch, bool smooth = false)
    {
        const double rate = 10;
        // The step is clamped to 0..0.05 s, so a time that goes backwards makes no motion and a
        // long gap cannot overshoot.
        double delta = Math.Clamp(seconds - lastPoseSeconds, 0, 0.05);
        lastPoseSeconds = seconds;
        // This exponential easing does not depend on frame rate. At 60 fps (delta ≈ 0.0167) the
        // head covers about 15% of the remaining angle per frame; at the 0.05 s cap it covers
        // about 39%.
        double amount = 1 - Math.Exp(-rate * delta);
        // With smooth off, the head snaps straight to the given angles.
        headYaw.Angle = smooth ? headYaw.Angle + (yaw - headYaw.Angle) * amount : yaw;
        headPitch.Angle = smooth ? headPitch.Angle + (pitch - headPitch.Angle) * amount : pitch;
        // Both arms sway ±3° with a period of about 5.7 s (2π/1.1). The right arm runs 0.4 rad
        // ahead and in the opposite direction.
        leftArm.Angle = Math.Sin(seconds * 1.1) * 3;
        rightArm.Angle = -Math.Sin(seconds * 1.1 + 0.4) * 3;
    }
    private Model3DGroup Arm(double x, int u, int v, AxisAngleRotation3D rotation)
    {
        // The box is centered at y=-6, so it hangs from local y=0 down to -12. After the
        // translation to y=24 it pivots at the shoulder.
        var arm = Box(4, 12, 4, u, v, 0, -6, 0);
        // Picks the overlay origin from the base origin: (40,16) maps to (40,32), and anything
        // else maps to (48,48).
        arm.Children.Add(Shell(4, 12, 4, u == 40 ? 40 : 48, v == 16 ? 32 : 48, 0, -6, 0));
        var transform = new Transform3DGroup();
        transform.Children.Add(new RotateTransform3D(rotation));
        transform.Children.Add(new TranslateTransform3D(x, 24, 0));
        arm.Transform = transform;
        return arm;
    }
    private Model3DGroup Shell(int w, int h, int d, int u, int v, double x, double y, double z)
    {
        var shell = Box(w, h, d, u, v, x, y, z);
        // Only the 8×8 head gets a full unit of growth per axis; every other part gets half a
        // unit. Scaling is about the part's center, so the head's 8 units become 9 (×1.125), and
        // the body's 12 units become 12.5.
        double addition = w == 8 && h == 8 ? 1 : .5;
        shell.Transform = new ScaleTransform3D((w + addition) / w, (h + addition) / h, (d + addition) / d, x, y, z);
        return shell;
    }
    private Model3DGroup Box(int width, int height, int depth, int u, int v, double cx, double cy, double cz)
    {
        Point3D P(double x, double y, double z) => new(x + cx, y + cy, z + cz);
        double hw = width / 2.0, hh = height / 2.0, hd = depth / 2.0;
        var group = new Model3DGroup();
        // Faces follow the skin's net layout. The top row (at v, depth tall) holds the top at u+d
        // and the bottom at u+d+w. The row at v+d holds the -x side at u, the front at u+d, the +x
        // side at u+d+w and the back at u+2d+w. For the head (u=0, v=0, d=8), the front comes from
        // (8,8) and is 8×8.
        group.Children.Add(Face([P(-hw, -hh, hd), P(hw, -hh, hd), P(hw, hh, hd), P(-hw, hh, hd)], u + depth, v + depth, width, height));
        group.Children.Add(Face([P(hw, -hh, -hd), P(-hw, -hh, -hd), P(-hw, hh, -hd), P(hw, hh, -hd)], u + depth + width + depth, v + depth, width, height));
        group.Children.Add(Face([P(-hw, -hh, -hd), P(-hw, -hh, hd), P(-hw, hh, hd), P(-hw, hh, -hd)], u, v + depth, depth, height));
        group.Children.Add(Face([P(hw, -hh, hd), P(hw, -hh, -hd), P(hw, hh, -hd), P(hw, hh, hd)], u + depth + width, v + depth, depth, height));
        group.Children.Add(Face([P(-hw, hh, hd), P(hw, hh, hd), P(hw, hh, -hd), P(-hw, hh, -hd)], u + depth, v, width, depth));
        group.Children.Add(Face([P(-hw, -hh, -hd), P(hw, -hh, -hd), P(hw, -hh, hd), P(-hw, -hh, hd)], u + depth + width, v, width, depth));
        return group;
    }
    private GeometryModel3D Face(Point3D[] points, int u, int v, int w, int h)
    {
        // For a 128-wide skin, scale is 2: the crop rectangle is doubled, then shrunk back and
        // re-cropped to exactly w×h pixels.
        int scale = Math.Max(1, skin.PixelWidth / 64);
        var cut = new CroppedBitmap(skin, new Int32Rect(u * scale, v * scale, w * scale, h * scale));
        if (scale > 1)
        {
            cut = new CroppedBitmap(new TransformedBitmap(cut, new ScaleTransform(1D / scale, 1D / scale)), new Int32Rect(0, 0, w, h));
        }
        cut.Freeze();
        var bgra = new FormatConvertedBitmap(cut, PixelFormats.Bgra32, null, 0);
        byte[] pixels = new byte[w * h * 4];
        // The buffer is exactly w×h Bgra32 pixels with a stride of w*4, which matches the
        // re-cropped size.
        bgra.CopyPixels(pixels, w * 4, 0);
        int magnification = 16;
        int magnifiedWidth = w * magnification;
        int magnifiedHeight = h * magnification;
        byte[] magnifiedPixels = new byte[magnifiedWidth * magnifiedHeight * 4];
        for (int y = 0; y < magnifiedHeight; y++)
        {
            for (int x = 0; x < magnifiedWidth; x++)
            {
                // Nearest-neighbor enlargement: each source pixel fills a 16×16 block, so an 8×8
                // face becomes 128×128 and stays crisp when the brush is stretched.
                Buffer.BlockCopy(pixels, ((y / magnification) * w + x / magnification) * 4, magnifiedPixels, (y * magnifiedWidth + x) * 4, 4);
            }
        }
        var magnifiedBitmap = BitmapSource.Create(magnifiedWidth, magnifiedHeight, 96, 96, PixelFormats.Bgra32, null, magnifiedPixels, magnifiedWidth * 4);
        magnifiedBitmap.Freeze();
        var brush = new ImageBrush(magnifiedBitmap) { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
        brush.Freeze();
        var mesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection(points),
            TriangleIndices = [0, 1, 2, 0, 2, 3],
            TextureCoordinates = [new(0, 1), new(1, 1), new(1, 0), new(0, 0)]
        };
        // Any fully transparent pixel replaces the single quad with one quad per pixel whose alpha
        // is not 0. Partly transparent pixels still get geometry.
        if (Enumerable.Range(0, w * h).Any(i => pixels[i * 4 + 3] == 0))
        {
            // Maps face fractions onto the quad. u runs from the top-left corner (points[3])
            // toward the top-right, and v runs toward the bottom-left, so v=0 is the top row of
            // the texture.
            Point3D point(double u, double v) => points[3] + (points[2] - points[3]) * u + (points[0] - points[3]) * v;
            // Minecraft cutouts have genuine gaps; avoid transparent back faces showing a skin border through opaque pixels.
            mesh.Positions.Clear(); mesh.TriangleIndices.Clear(); mesh.TextureCoordinates.Clear();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (pixels[(y * w + x) * 4 + 3] == 0)
                    {
                        continue;
                    }
                    // For w=8, pixel x=2 spans u 0.25..0.375. The texture coordinates reuse the
                    // same fractions, so each small quad shows only its own pixel.
                    double u0 = x / (double)w, u1 = (x + 1) / (double)w, v0 = y / (double)h, v1 = (y + 1) / (double)h;
                    int start = mesh.Positions.Count;
                    foreach (var position in new[] { point(u0, v1), point(u1, v1), point(u1, v0), point(u0, v0) }) mesh.Positions.Add(position);
                    foreach (var coordinate in new[] { new Point(u0, v1), new Point(u1, v1), new Point(u1, v0), new Point(u0, v0) }) mesh.TextureCoordinates.Add(coordinate);
                    foreach (int index in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(start + index);
                }
            }
        }
        mesh.Freeze();
        return new GeometryModel3D(mesh, new DiffuseMaterial(brush));
    }
    private static Model3DGroup Cylinder()
    {
        var group = new Model3DGroup();
        var top = new MeshGeometry3D();
        var side = new MeshGeometry3D();
        // Index 0 is the center of the top disc. The top sits 0.05 below the feet at y=0, and the
        // side runs down to -2.5.
        top.Positions.Add(new Point3D(0, -.05, 0));
        const int segments = 96;
        // Using <= adds one extra rim vertex at 2π that repeats the first, which closes the ring
        // without wrapping indices.
        for (int i = 0; i <= segments; i++)
        {
            double angle = Math.PI * 2 * i / segments;
            double x = Math.Cos(angle) * 10.5, z = Math.Sin(angle) * 10.5;
            top.Positions.Add(new Point3D(x, -.05, z));
            foreach (var position in new[] { new Point3D(x, -.05, z), new Point3D(x, -2.5, z) })
            {
                side.Positions.Add(position);
            }
            // Radial unit normals give the side smooth shading around its circumference.
            side.Normals.Add(new Vector3D(x / 10.5, 0, z / 10.5));
            side.Normals.Add(new Vector3D(x / 10.5, 0, z / 10.5));
            if (i > 0)
            {
                // Rim vertex i is stored at index i+1 because index 0 is the center.
                top.TriangleIndices.Add(0); top.TriangleIndices.Add(i + 1); top.TriangleIndices.Add(i);
                // Step i stores its top vertex at 2i and its bottom at 2i+1. Each quad joins the
                // previous pair with the current pair.
                int left = (i - 1) * 2;
                foreach (int index in new[] { left, left + 2, left + 3, left, left + 3, left + 1 }) side.TriangleIndices.Add(index);
            }
        }
        group.Children.Add(new GeometryModel3D(top, new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 248, 242)))));
        group.Children.Add(new GeometryModel3D(side, new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(235, 226, 220)))));
        // The center alpha of 100 fades to 0 at the edge, which gives a soft shadow under the
        // pedestal.
        var glow = new RadialGradientBrush(Color.FromArgb(100, 40, 65, 75), Color.FromArgb(0, 40, 65, 75));
        var floor = new MeshGeometry3D
        {
            Positions = [new(-13, -2.52, 13), new(13, -2.52, 13), new(13, -2.52, -13), new(-13, -2.52, -13)],
            TriangleIndices = [0, 1, 2, 0, 2, 3],
            TextureCoordinates = [new(0, 1), new(1, 1), new(1, 0), new(0, 0)]
        };
        group.Children.Insert(0, new GeometryModel3D(floor, new EmissiveMaterial(glow)));
        return group;
    }
}
internal static class ClientCosmetics
{
    /// <summary>
    /// Access is the server's access kind and Cents is the price in cents.
    /// </summary>
    private sealed record Entry(string Access, int Cents);
    private static readonly object Sync = new();
    /// <summary>
    /// Keyed by cosmetic id with ordinal matching. Refresh replaces it wholesale.
    /// </summary>
    private static Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Membership end time in Unix seconds. 0 means no membership.
    /// </summary>
    private static long expires;
    internal static void Reset()
    {
        lock (Sync)
        {
            entries.Clear(); expires = 0;
        }
    }
    internal static bool HasAccess(string id)
    {
        lock (Sync)
        {
            // Owned always grants access. Subscription grants access only until expires; "none"
            // and unknown ids grant none.
            return entries.TryGetValue(id, out var entry) && (entry.Access == "owned" || entry.Access == "subscription" && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }
    internal static string AccessLabel(string id)
    {
        lock (Sync)
        {
            // Anything not owned, including unknown ids, is labeled "Included".
            return entries.TryGetValue(id, out var entry) && entry.Access == "owned" ? "Owned" : "Included";
        }
    }
    internal static string Price(string id)
    {
        lock (Sync)
        {
            // Ids missing from the table fall back to 799 cents when ArtworkCapes.Frames reports
            // more than one frame, and 499 otherwise. 799 formats as "$7.99", using the invariant
            // culture so the separator is always a point.
            int cents = entries.TryGetValue(id, out var entry) ? entry.Cents : ArtworkCapes.Frames(id) > 1 ? 799 : 499;
            return "$" + (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    internal static async Task<bool> Refresh()
    {
        try
        {
            using var document = await ClientMembership.Account();
            var parsed = new Dictionary<string, Entry>(StringComparer.Ordinal);
            long parsedExpires = 0;
            if (document is not null)
            {
                // A missing property or a wrong JSON type throws, and the catch then clears
                // everything.
                parsedExpires = document.RootElement.GetProperty("membership").GetProperty("expiresAt").GetInt64();
                foreach (var item in document.RootElement.GetProperty("cosmetics").EnumerateArray())
                {
                    string id = item.GetProperty("id").GetString()!;
                    string access = item.GetProperty("access").GetString()!;
                    int cents = item.GetProperty("cents").GetInt32();
                    // Keeps only known ids with a recognized access kind and a price of 1..799
                    // cents. Anything else is silently dropped, and for a duplicate id the last
                    // entry wins.
                    if (ArtworkCapes.Ids.Contains(id) && access is "owned" or "subscription" or "none" && cents is > 0 and <= 799)
                    {
                        parsed[id] = new(access, cents);
                    }
                }
            }
            // The table is built outside the lock and swapped in as a whole, so readers see either
            // the old set or the complete new one. A null document leaves the table empty.
            lock (Sync)
            {
                entries = parsed;
                expires = parsedExpires;
            }
            return document is not null;
        }
        catch
        {
            // Any failure clears access, so no grant outlives a failed refresh.
            lock (Sync)
            {
                entries.Clear();
                expires = 0;
            }
            return false;
        }
    }
}
