// Placeholder: the helpers hide their strings in this table, and they are not decoded here.
// Every lookup answers null.
internal static class ynbii
{
    internal static string uxnpn(int index) => null;
}
