using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DeviceInstaller.Tests
{
    /// <summary>
    /// Plays the installer's user in a process of its own started from the installer's folder
    /// (so that Application.StartupPath is that folder): runs Program.Main, then clicks the button
    /// named by the first argument (or closes the window for "Close") and answers each dialog in
    /// turn with the next argument. Prints what the window and each dialog show.
    /// </summary>
    public static class InstallerUser
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var answers = new Queue<string>(args.Skip(1));
            var seen = new HashSet<Form>();
            bool clicked = false;
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form is ValreNex.DeviceInstaller.Main)
                    {
                        if (clicked) continue;
                        clicked = true;
                        var status = (StatusStrip)form.Controls["strStatus"];
                        Console.WriteLine(string.Join("|", "WINDOW", form.Text, form.Controls["txtIntro"].Text, form.Controls["txtInstall"].Text,
                            form.Controls["txtCancel"].Text, status.Items[0].Text, form.Controls["lblInstallerVersion"].Text));
                        form.BeginInvoke(new Action(() =>
                        {
                            if (args[0] == "Close") form.Close();
                            else ((Button)form.Controls["btn" + args[0]]).PerformClick();
                        }));
                    }
                    else if (seen.Add(form))
                    {
                        // Mono's message box keeps its text in this field.
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Console.WriteLine("DIALOG|" + form.Text + "|" + (text == null ? "" : text.GetValue(form)).ToString().Replace("\n", "\\n").Replace("\r", "\\r"));
                        form.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), answers.Count > 0 ? answers.Dequeue() : "OK");
                    }
                }
            };
            timer.Start();
            typeof(ValreNex.DeviceInstaller.Main).Assembly.EntryPoint.Invoke(null, null);
            Console.WriteLine("CLOSED");
        }
    }
}
