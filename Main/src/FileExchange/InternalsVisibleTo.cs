// Main's internals (CsvExchangeTable, the importer's record building) are reached by the tests under Mono.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Brirarel.Tests")]
