namespace UiSupporting
{
    /// <summary>
    /// Edit lock lifecycle states of a data editor.
    /// </summary>
    public enum EditStatus
    {
        NoEdit,
        Locking,
        Locked,
        Commiting
    }
}
