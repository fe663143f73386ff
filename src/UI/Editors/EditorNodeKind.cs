namespace brimeVel.Client.UI.Editors
{
    /// <summary>Kind of tree node in the editor panel.</summary>
    public enum EditorNodeKind { BrimevelRoot, ScriptRoot, Folder, File, Item }
}
