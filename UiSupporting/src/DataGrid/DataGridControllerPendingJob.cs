namespace UiSupporting.DataGrid
{
  class DataGridControllerPendingJob
  {
    /// <summary>
    /// Null means no page is pending; a later SetCurrentPage call replaces an earlier request.
    /// </summary>
    int? _page;

    public void SetCurrentPage(int page)
    {
      _page = page;
    }

    public void RunJob(DataGridController controller)
    {
      if (_page.HasValue)
      {
        controller.SetCurrentPage(_page.Value);
        // Clearing it means repeated RunJob calls apply the stored page only once.
        _page = null;
      }
    }
  }
}
