/*
 * Item in breadcrumb navigation that supplies its own title text.
 */
namespace UiSupporting.BreadcrumbNavigation
{
    public interface IBreadcrumbItem
    {
        string GetTitle();
    }
}
