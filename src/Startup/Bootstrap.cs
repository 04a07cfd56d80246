/*
 * Starts the Windows Forms application with MainForm as its main window, and offers helpers that
 * find an open form or reuse one instead of opening a second copy.
 */
using System;
using System.Windows.Forms;
using AboutWindow;
using MainWindow;
using PortMappings;

namespace Startup
{
    internal sealed class Bootstrap
    {
        /// <summary>
        /// Private so the class, which holds only Main, is never instantiated.
        /// </summary>
        private Bootstrap()
        {
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before the first window is created, so both settings come before
            // MainForm is built.
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop and returns only when MainForm closes.
            Application.Run(new MainForm());
        }
    }
}

namespace Forms
{
    internal class FormLocator
    {
        public FormLocator()
        {
        }

        /// <summary>
        /// Returns the first open MainForm, or null when none is open.
        /// </summary>
        public static MainForm FindMainForm()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form is MainForm)
                {
                    return (MainForm)form;
                }
            }
            return null;
        }

        /// <summary>
        /// Brings an open AboutForm to the front if one exists; otherwise it creates and shows a
        /// new one without blocking. Either way the caller gets that instance.
        /// </summary>
        public static AboutForm FocusOrOpenAboutForm()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form is AboutForm)
                {
                    form.BringToFront();
                    return (AboutForm)form;
                }
            }
            AboutForm aboutForm = new AboutForm();
            aboutForm.Show();
            return aboutForm;
        }

        /// <summary>
        /// Applies the same reuse rule to MappingsForm.
        /// </summary>
        public static MappingsForm FocusOrOpenMappingsForm()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form is MappingsForm)
                {
                    form.BringToFront();
                    return (MappingsForm)form;
                }
            }
            MappingsForm mappingsForm = new MappingsForm();
            mappingsForm.Show();
            return mappingsForm;
        }
    }
}
