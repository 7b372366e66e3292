namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
	internal sealed class ImageSettingsEditorTable
	{
		public ImageSettingsEditorTable() { }

        /// <summary>
        /// Set once, when the type is first used, from TreeNodeTreeEditorTable with the argument
        /// 460.
        /// </summary>
        public static string reason = TreeNodeTreeEditorTable.IncreaseReference(460);
	}
}
