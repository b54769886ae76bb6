/*
 * Shows a small per-user install dialog that unpacks a zip embedded in the executable into a fixed
 * folder under the local application data directory, then optionally puts a desktop shortcut to
 * the unpacked executable. All the work happens in the Install button's handler: extract every
 * file entry, create the shortcut, then report and close. Any exception along the way shows a
 * retry message and leaves the dialog open.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

internal class Installer
{
    [STAThread]
    private static void Main()
    {
        // Must run before any control is created so the controls pick up the themed rendering.
        Application.EnableVisualStyles();
        Form form = new Form {
            Text = "Valledex Maths Tableau",
            Width = 460,
            Height = 250,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
        };
        Label title = new Label { Text = "Valledex Maths Tableau", Left = 24, Top = 20, AutoSize = true, Font = new Font("Segoe UI", 18f) };
        Label text = new Label { Text = "Application Windows avec mode Bureau.\nInstallation pour cet utilisateur, sans administrateur.", Left = 25, Top = 65, Width = 400, Height = 48 };
        CheckBox shortcut = new CheckBox { Text = "Créer un raccourci sur le Bureau", Checked = true, Left = 25, Top = 117, Width = 320 };
        Button install = new Button { Text = "Installer", Left = 290, Top = 165, Width = 120, Height = 32 };
        Button cancel = new Button { Text = "Annuler", Left = 160, Top = 165, Width = 115, Height = 32 };
        cancel.Click += delegate { form.Close(); };

        install.Click += delegate
        {
            // Disabled while working so a second click cannot start a parallel extraction; it is
            // re-enabled only on failure, to allow a retry.
            install.Enabled = false;
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Normalised with GetFullPath so that it has the same form as each entry's target
                // path in the prefix check below.
                string root = Path.GetFullPath(Path.Combine(appData, "ObtaNex", "Tableau", "Application"));
                Directory.CreateDirectory(root);

                // If the resource is missing the stream is null and the ZipArchive constructor
                // throws, which lands in the catch as an error message.
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("application.zip"))
                using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries have an empty Name, for example "bin/", and are
                        // skipped; folders are created from each file's own path instead.
                        if (String.IsNullOrEmpty(entry.Name)) continue;
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // An entry such as "../x.exe" resolves to the parent of root, fails this
                        // prefix test and aborts the whole install.
                        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Archive invalide.");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                        {
                            input.CopyTo(output);
                        }
                    }
                }

                if (shortcut.Checked)
                {
                    CreateShortcut(root);
                }
                MessageBox.Show(shortcut.Checked
                    ? "Installation terminée. Le tableau est disponible sur le Bureau."
                    : "Installation terminée.", "Valledex Maths Tableau");
                form.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ferme le tableau s’il est ouvert, puis réessaie.\n\n" + ex.Message, "Installation");
                install.Enabled = true;
            }
        };

        form.Controls.AddRange(new Control[] { title, text, shortcut, install, cancel });
        Application.Run(form);
    }

    private static void CreateShortcut(string root)
    {
        // Late-bound COM through the WScript.Shell ProgID, so no interop assembly is referenced.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Valledex Maths - Tableau.lnk");
        object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
        Type linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(root, "ValledexTableau.exe") });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { root });
        // The .lnk file is only written to disk by Save, so both properties must be set before
        // this call.
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }
}
