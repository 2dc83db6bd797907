/*
 * Carries a committed value list's new age, identifier and data to event handlers; each value is
 * set once by the constructor.
 */
namespace Main.ValueList
{
    using System;
    using DataStructure;

    public class ValueListCommittedEventArgs : EventArgs
    {
        public long NewAge { get; private set; }
        public ValueListId ValueListId { get; private set; }
        public ValueListData Data { get; private set; }

        public ValueListCommittedEventArgs(long newAge, ValueListId valueListId, ValueListData data)
        {
            this.NewAge = newAge;
            this.ValueListId = valueListId;
            this.Data = data;
        }
    }
}
