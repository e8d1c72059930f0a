using System.Runtime.CompilerServices;

// Formats restores ids and load flags through the model's internal setters.
[assembly: InternalsVisibleTo("PSet.Formats")]
