using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// One part of a batch to draw and the configuration of it that is drawn. Null is the
    /// document's active configuration.
    /// </summary>
    internal sealed record BatchItem(string Path, bool Leads, DrawnConfiguration? Configuration = null)
    {
        /// <summary>
        /// The file name shown includes the drawn configuration, so two configurations of one part
        /// get distinct names.
        /// </summary>
        public string FileName => DrawnConfiguration.Named(System.IO.Path.GetFileName(Path), Configuration);
    }

    internal abstract record BatchDraw
    {
        /// <summary>
        /// The private constructor keeps Done and Asks as the only cases, so a switch over them is
        /// complete.
        /// </summary>
        private BatchDraw()
        {
        }

        public sealed record Done(AssemblyBatchCoordinator.ItemOutcome Item) : BatchDraw;

        public sealed record Asks(DrawingStandardAsk Ask) : BatchDraw;
    }

    /// <summary>
    /// A question about one part, kept with the name of the part it was asked about.
    /// </summary>
    internal sealed record BatchQuestion(DrawingStandardAsk Ask, string AskedAbout);
}
