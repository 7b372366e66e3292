/*
 * Carries the values the export dialog reads and writes: the error text to show, the save folder
 * and file name, and several flags. IsActive and Error have only getters, so code in the same
 * assembly sets them through the internal fields. SharedOptionA and SharedOptionB read and write
 * static fields, so every instance sees the same values.
 */
namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    using System;

    internal sealed class ExportSettings : System.EventArgs
    {
        internal static bool sharedOptionA = false, sharedOptionB = false;
        /// <summary>
        /// The dialog may replace InitialDirectory with My Documents when it is empty or missing.
        /// </summary>
        public string ErrorText, InitialDirectory, FileName;
        public ExportSettings() { }
        internal bool isActive = false, isSelected = false, isChecked = false;
        internal Exception error = null;
        public bool IsActive
        {
            get => isActive;
        }

        public bool IsChecked
        {
            get => isChecked;
            set => isChecked = value;

        }

        public bool IsSelected
        {
            get => isSelected;
            set => isSelected = value;
        }

        public bool SharedOptionA
        {
            get => sharedOptionA;
            set => sharedOptionA = value;
        }

        public bool SharedOptionB
        {
            get => sharedOptionB;
            set => sharedOptionB = value;
        }

        public Exception Error
        {
            get => error;
        }
    }
}
