/*
 * What the sources call from newer Windows Forms and .NET that net48 under Mono lacks: the start
 * settings of the Windows Forms template, TextBox.PlaceholderText as a hint label shown while the
 * box is empty, and Environment.TickCount64.
 */
namespace DirektDrop;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Compat
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = new Label { Text = value, AutoSize = true, ForeColor = Color.Gray, BackColor = box.BackColor, Cursor = Cursors.IBeam, Visible = box.TextLength == 0 };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
}
