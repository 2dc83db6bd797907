/*
 * Carries the layout index and init-layout flag used to reopen a card.
 */
namespace Main.Card
{
	/// <summary>カードをレイアウト切替で再オープンする場合の要求オブジェクト</summary>
	class CardReopeningRequest
	{
		public int LayoutIndex { get; }
		public bool InitLayout { get; }

		public CardReopeningRequest(int layoutIndex, bool initLayout = false)
		{
			LayoutIndex = layoutIndex;
			InitLayout = initLayout;
		}
	}
}
