namespace Main.Card.Item
{
    /// <summary>
    /// A setting that a card element may leave unset (null) and inherit from its group, the card
    /// and then the database default.
    /// </summary>
    public interface IInheritableCardProperty
    {
    }

    /// <summary>
    /// Inheritable settings an item can set for itself.
    /// </summary>
    public interface ICardItemInheritedProperties : ILabelAlignmentProperty, IItemGapMarginProperty
    {
    }

    /// <summary>
    /// Inheritable settings a group can set for itself and the items in it.
    /// </summary>
    public interface ICardGroupInheritedProperties : ILabelAlignmentProperty, IItemGapMarginProperty, IItemEdgeMarginProperty,
        IGroupGapMarginProperty, ILabelColumnWidthProperty, IEditorColumnWidthProperty
    {
    }

    /// <summary>
    /// Inheritable settings only the card as a whole sets.
    /// </summary>
    public interface ICardCommonInheritedProperties : IGroupEdgeMarginProperty
    {
    }

    /// <summary>
    /// Marks the database default, the last level of the chain, which has a value for every setting.
    /// </summary>
    public interface IDbDefaultInheritedProperties
    {
    }
}
