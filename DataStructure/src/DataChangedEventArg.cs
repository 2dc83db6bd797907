/*
 * Event data carrying a single age value that is set once at construction.
 */
namespace DataStructure
{
	public class DataChangedEventArg
	{
		public long Age { get; }

		public DataChangedEventArg( long age )
		{
			Age = age;
		}
	}
}
