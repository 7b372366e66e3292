// Placeholder: the module hides its dialog texts in this table, and they are not decoded here.
// Every member answers null, so the dialog runs without its captions and formats.
namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    internal static class TreeNodeTreeEditorTable
    {
        internal static string
            appetiser, arbitraryName, associationModel, channelConnection, clickCell, configDefault,
            controlsAndService, convenience, csRequestServiceDocument, doubleQuotedPrintablePackBase64,
            expiredDelta, fetchStrategy, formatDirectory, inConflict, initiativeSource, loading, merge,
            mustBeAuthenticatedSupportsReferencedCredentials, nameResult, namespaceFormat, newID,
            notFoundURLRealm, onCertificateValidating, online, redundancy, sandboxProvider, seedPOP,
            selection, service, soapVERSION, stdCompliance, substituteSendCharacter, testPath,
            transportTrigger, upToEighteenHeaders, validatesAccountOnConstruction;

        internal static string IncreaseReference(int index) => null;
    }
}
