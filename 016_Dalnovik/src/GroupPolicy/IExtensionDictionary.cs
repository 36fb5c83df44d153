/*
 * Tracks which extension GUIDs are registered, each paired with a UI GUID, and renders the whole
 * set as one string through ToAdString.
 */
namespace Dalnovik.GroupPolicy
{
    using System;

    public interface IExtensionDictionary
    {
        bool ContainsExtension(Guid guid);

        void AddExtension(Guid extensionGuid, Guid uiGuid);

        void RemoveExtension(Guid extensionGuid);

        string ToAdString();
    }
}
