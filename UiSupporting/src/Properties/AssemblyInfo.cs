using System.Runtime.CompilerServices;

// The paging of a ViewTable (TablePage over its internal adding-row pack) is tested directly:
// ViewTable itself holds a grid and can't be made where WPF does not run.
[assembly: InternalsVisibleTo("Brirarel.Tests")]
