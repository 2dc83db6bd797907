/*
 * Resolves inheritable card settings by walking a fixed chain of levels. GetProperties lazily
 * yields the element's own property, then its item group's, then the card-common property if
 * requested, then the database default. The Find helpers return the first non-null value that the
 * selector reads from these candidates, so a setting left unset at one level falls through to the
 * next. FindProperty and FindPropertyValue throw when no level supplies a value.
 * FindParentProperty skips the first candidate and returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using UtilitiesLib.Collections;

namespace Main.Card.Item
{
    internal static class CardElementExtensions
    {
        public static ItemHorizontalAlignment GetLabelHorizontalAlignment(this ICardElement element)
        {
            // Uses the element's own manager and includes the card-common level in the lookup.
            return GetLabelHorizontalAlignment(element, element.CardItemManager, true);
        }

        public static ItemHorizontalAlignment GetLabelHorizontalAlignment(this ICardElement element, CardItemManager manager, bool useCardCommon)
        {
            // The alignment is a nullable struct, so the value-type lookup is used. The database
            // default's getter never returns an empty value, so when that level is present the
            // search ends there at the latest.
            return FindPropertyValue<ItemHorizontalAlignment, ILabelAlignmentProperty>(element, manager, useCardCommon, prop => prop.LabelHorizontalAlignment);
        }

        public static CardElementMargin GetGroupGapMargin(this CardItemGroup group)
        {
            return FindProperty<CardElementMargin, IGroupGapMarginProperty>(group, group.CardItemManager, true, prop => prop.GroupGapMargin);
        }

        internal static T FindParentProperty<T, TProperty>(this ICardElement element, CardItemManager manager, bool useCardCommon, Func<TProperty, T> getFunc) where T : class where TProperty : class, IInheritableCardProperty
        {
            // Skip(1) drops the first candidate that is actually yielded. When the element has no
            // property of its own, the group's property is the one skipped.
            foreach (TProperty prop in GetProperties<TProperty>(element, manager, useCardCommon).Skip(1))
            {
                T t = getFunc.Invoke(prop);
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }

        internal static T FindProperty<T, TProperty>(this ICardElement element, CardItemManager manager, bool useCardCommon, Func<TProperty, T> getFunc) where T : class where TProperty : class, IInheritableCardProperty
        {
            foreach (TProperty prop in GetProperties<TProperty>(element, manager, useCardCommon))
            {
                T t = getFunc.Invoke(prop);
                if (t != null)
                {
                    return t;
                }
            }
            // Reached when every level's selector returns null, or when no level implements
            // TProperty at all.
            throw new InvalidOperationException($"{typeof(TProperty).Name} に値が見つからない。");
        }

        private static T FindPropertyValue<T, TProperty>(ICardElement element, CardItemManager manager, bool useCardCommon, Func<TProperty, T?> getFunc) where T : struct where TProperty : class, IInheritableCardProperty
        {
            foreach (TProperty prop in GetProperties<TProperty>(element, manager, useCardCommon))
            {
                T? val = getFunc.Invoke(prop);
                if (val.HasValue)
                {
                    return val.Value;
                }
            }
            throw new InvalidOperationException($"{typeof(TProperty).Name} に値が見つからない。");
        }

        private static IEnumerable<TProperty> GetProperties<TProperty>(ICardElement cardElement, CardItemManager manager, bool useCardCommon) where TProperty : class, IInheritableCardProperty
        {
            // The conditional access allows a null element, in which case only the manager levels
            // are consulted.
            TProperty property = cardElement?.GetProperty<TProperty>();
            if (property != null)
            {
                yield return property;
            }

            // Elements that are not ICardItem have no group level.
            ICardItem cardItem = cardElement as ICardItem;
            CardItemGroup group = cardItem?.Group;
            TProperty property2 = group?.GetProperty<TProperty>();
            if (property2 != null)
            {
                yield return property2;
            }

            if (useCardCommon)
            {
                // The as-cast keeps this level only when the common property implements the
                // requested interface. The manager must be non-null here.
                TProperty property3 = manager.CardCommonProperty as TProperty;
                if (property3 != null)
                {
                    yield return property3;
                }
            }

            // The database default always comes last and is checked even when useCardCommon is
            // false.
            TProperty property4 = manager.DbDefaultProperty as TProperty;
            if (property4 != null)
            {
                yield return property4;
            }
        }
    }
}
