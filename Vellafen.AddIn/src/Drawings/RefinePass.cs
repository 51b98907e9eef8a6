namespace Vellafen.AddIn.Core.Drawings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vellafen.Drawings.Contracts;
    using Vellafen.Drawings.Execution;

    /// <summary>
    /// The reads a request has answered, so a repeated read is known, and the
    /// run of rounds that did nothing but read.
    /// </summary>
    internal sealed class RefineRepeats
    {
        /// <summary>
        /// The read-only rounds one request gets before the set concludes the
        /// model is not going to act; a round in which it does act restarts
        /// the count.
        /// </summary>
        internal const int MostReadOnlyRoundsInARow = 3;

        /// <summary>
        /// Zero or less makes every round spent, acting or not.
        /// </summary>
        private readonly int _mostReadOnlyRoundsInARow;
        /// <summary>
        /// Ordinal, so signatures differing only in case are separate reads.
        /// </summary>
        private readonly HashSet<string> _answered = new(StringComparer.Ordinal);

        /// <summary>
        /// The reads a round in progress has given up on, kept with the words
        /// the model gave for each, and emptied at the end of every round.
        /// </summary>
        private readonly Dictionary<string, string> _unansweredThisRound = new(StringComparer.Ordinal);

        private bool _readSomethingNew;

        public RefineRepeats(int mostReadOnlyRoundsInARow = MostReadOnlyRoundsInARow)
        {
            _mostReadOnlyRoundsInARow = mostReadOnlyRoundsInARow;
        }

        /// <summary>The read-only rounds running since one that acted.</summary>
        public int ReadOnlyRoundsInARow { get; private set; }

        /// <summary>True when this read has been answered on an earlier round.</summary>
        public bool Repeats(string readSignature) => _answered.Contains(readSignature);

        /// <summary>
        /// Records a read answered, which is new only when it was not answered
        /// before - on this round or any earlier one.
        /// </summary>
        public void Answered(string readSignature) =>
            _readSomethingNew |= _answered.Add(readSignature);

        /// <summary>The words the model gave for this read earlier in the round, or null.</summary>
        public string AlreadyTriedThisRound(string readSignature) =>
            _unansweredThisRound.GetValueOrDefault(readSignature);

        /// <summary>
        /// Records a read given up on this round, new: the model has tried
        /// something, and a change of approach is not going round in a circle.
        /// </summary>
        public void Unanswered(string readSignature, string said)
        {
            // Giving up counts as new even when the same signature was given up before, so a round
            // of only failed reads is never NothingNew.
            _readSomethingNew = true;
            _unansweredThisRound[readSignature] = said;
        }

        /// <summary>
        /// Remembers nothing of a sheet that has changed, so the next look at
        /// it asks the view engine afresh rather than answering on what the
        /// sheet used to show.
        /// </summary>
        public void SheetChanged() => _answered.Clear();

        /// <summary>Ends a round, saying whether it acted and how far the run of rounds that did not has gone.</summary>
        public RefineReadRound Ended(bool onlyRead)
        {
            // A round that acts resets the run to zero; the limit is never reset between requests
            // except by a new instance.
            ReadOnlyRoundsInARow = onlyRead ? ReadOnlyRoundsInARow + 1 : 0;

            // NothingNew needs both a read-only round and no new read; Spent only counts the run,
            // so with the default of three the third read-only round in a row is spent even if it
            // read something new.
            var round = new RefineReadRound(
                NothingNew: onlyRead && !_readSomethingNew,
                Spent: ReadOnlyRoundsInARow >= _mostReadOnlyRoundsInARow);

            // Both are per round: a new read or a given-up read must not carry into the next
            // round's verdict, and the tried-this-round notes start empty.
            _readSomethingNew = false;
            _unansweredThisRound.Clear();

            return round;
        }
    }

    /// <summary>What a round said about itself: whether it moved the sheet, and whether the reads are used up.</summary>
    /// <param name="NothingNew">The round only read, every read answered was one answered before, and no read was given up, so the model has nothing it has not had</param>
    /// <param name="Spent">The read-only rounds in a row have reached the most one request gets</param>
    internal readonly record struct RefineReadRound(bool NothingNew, bool Spent);
}
