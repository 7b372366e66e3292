/*
 * Declares an attribute that takes an info string and discards it, and the DialogTexts class that
 * holds the export dialog's captions, format texts, button labels, file extension and filter. Each
 * value comes from TreeNodeTreeEditorTable, either as a field or from IncreaseReference with a
 * number. The values are evaluated once when DialogTexts is first used.
 */
namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    using System;

    internal class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string info)
        {
        }
    }

    /// <summary>
    /// Texts of the export dialog
    /// </summary>
    internal sealed class DialogTexts
    {
        /// <summary>
        /// HintFormat, TextFormat, ErrorCaptionFormat and ErrorMessageFormat go to string.Format in
        /// ExportDialog with one argument each. The fields are not readonly, so code in the
        /// assembly can reassign them.
        /// </summary>
        internal static string
            InfoText = TreeNodeTreeEditorTable.seedPOP,
            HintFormat = TreeNodeTreeEditorTable.substituteSendCharacter,
            TextFormat = TreeNodeTreeEditorTable.notFoundURLRealm,
            SaveDialogTitle = TreeNodeTreeEditorTable.doubleQuotedPrintablePackBase64,
            ErrorCaptionFormat = TreeNodeTreeEditorTable.nameResult,
            ErrorMessageFormat = TreeNodeTreeEditorTable.inConflict,
            StopText = TreeNodeTreeEditorTable.IncreaseReference(4392),
            CancelText = TreeNodeTreeEditorTable.redundancy,
            RetryText = TreeNodeTreeEditorTable.arbitraryName,
            TestingText = TreeNodeTreeEditorTable.loading,
            ResultText = TreeNodeTreeEditorTable.IncreaseReference(4479),
            DefaultExtension = TreeNodeTreeEditorTable.configDefault,
            FileFilter = TreeNodeTreeEditorTable.expiredDelta,
            NoteText = TreeNodeTreeEditorTable.selection;
    }
}
