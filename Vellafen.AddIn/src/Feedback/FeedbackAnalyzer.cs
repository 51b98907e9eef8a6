/*
 * Summarizes a JSON-lines log of macro executions and code generations into a
 * FeedbackAnalysisResult: counts, a success percentage, the ten most frequent error keys and
 * validation issue types, and fixed-text recommendations. AnalyzePatterns drives the flow.
 * ReadLogEntries filters lines by timestamp and type. The counting helpers fill the result.
 * GenerateRecommendations runs last because it reads the fields already set. Read or analysis
 * failures are logged and reported through ErrorMessage rather than thrown, and a malformed line
 * only drops that line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Feedback
{
    /// <summary>
    /// Analyzes execution logs to identify patterns and improvement opportunities
    /// </summary>
    public class FeedbackAnalyzer
    {
        /// <summary>
        /// Set once by a constructor and read by both AnalyzePatterns and ReadLogEntries; it is not
        /// checked for existence until analysis runs.
        /// </summary>
        private readonly string _logFilePath;

        /// <summary>
        /// Points at Vellafen\logs\macro_executions.jsonl under the user's roaming application-data
        /// folder.
        /// </summary>
        public FeedbackAnalyzer()
        {
            _logFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Vellafen", "logs", "macro_executions.jsonl");
        }

        public FeedbackAnalyzer(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        /// <summary>
        /// Analyzes logs for common failure patterns
        /// </summary>
        public FeedbackAnalysisResult AnalyzePatterns(int daysBack = 7)
        {
            // Counts start at zero and the list properties stay at their null defaults, so the
            // early returns below hand back a result with null CommonErrors, ValidationIssues and
            // Recommendations.
            var result = new FeedbackAnalysisResult
            {
                AnalysisDate = DateTime.Now,
                DaysAnalyzed = daysBack
            };

            try
            {
                if (!File.Exists(_logFilePath))
                {
                    Logger.Warn($"Log file not found: {_logFilePath}");
                    return result;
                }

                // Entries stamped exactly at the cutoff are kept, because ReadLogEntries compares
                // with >=; daysBack 7 keeps the last seven days counted back from now.
                var cutoffDate = DateTime.Now.AddDays(-daysBack);
                var logEntries = ReadLogEntries(cutoffDate);

                // Analyze execution patterns
                var executionEntries = logEntries.OfType<ExecutionLogEntry>().ToList();
                result.TotalExecutions = executionEntries.Count;
                result.SuccessfulExecutions = executionEntries.Count(e => e.Success);
                result.FailedExecutions = executionEntries.Count(e => !e.Success);
                // Expressed as a percentage: 45 successes out of 60 executions gives 45 / 60 * 100
                // = 75.0; with no executions the rate is 0 rather than a division by zero.
                result.SuccessRate = result.TotalExecutions > 0
                    ? (double)result.SuccessfulExecutions / result.TotalExecutions * 100
                    : 0;

                // Analyze common errors
                result.CommonErrors = AnalyzeCommonErrors(executionEntries);

                // Analyze validation errors
                result.ValidationIssues = AnalyzeValidationIssues(executionEntries);

                // Analyze generation patterns
                var generationEntries = logEntries.OfType<GenerationLogEntry>().ToList();
                result.TotalGenerations = generationEntries.Count;
                result.SuccessfulGenerations = generationEntries.Count(e => e.Success);
                result.FailedGenerations = generationEntries.Count(e => !e.Success);

                // Generate recommendations
                result.Recommendations = GenerateRecommendations(result);

                Logger.Info($"Feedback analysis completed: {result.TotalExecutions} executions, {result.SuccessRate:F1}% success rate");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Error during feedback analysis", ex);
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        private List<object> ReadLogEntries(DateTime cutoffDate)
        {
            var entries = new List<object>();

            if (!File.Exists(_logFilePath))
            {
                return entries;
            }

            try
            {
                // Loads the whole file into memory at once; a failure here is logged and yields
                // whatever entries were collected, which is none.
                var lines = File.ReadAllLines(_logFilePath);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    try
                    {
                        // Each line is parsed twice: first loosely to read timestamp and type,
                        // then into the typed entry class chosen by that type.
                        var json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(line);
                        var timestamp = json.timestamp;
                        // DateTime.Parse uses the current culture; a line without a timestamp, or
                        // older than the cutoff, is dropped without logging.
                        if (timestamp != null && DateTime.Parse(timestamp.ToString()) >= cutoffDate)
                        {
                            // Only "execution" and "generation" are recognized; any other type
                            // value, or a missing one, is silently skipped.
                            var type = json.type?.ToString();
                            if (type == "execution")
                            {
                                var entry = Newtonsoft.Json.JsonConvert.DeserializeObject<ExecutionLogEntry>(line);
                                entries.Add(entry);
                            }
                            else if (type == "generation")
                            {
                                var entry = Newtonsoft.Json.JsonConvert.DeserializeObject<GenerationLogEntry>(line);
                                entries.Add(entry);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad line is logged with its full text and skipped, so one corrupt
                        // record does not abort the rest of the file.
                        Logger.Error($"Failed to parse log entry: {line}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to read log file: {_logFilePath}", ex);
            }

            return entries;
        }

        private List<CommonErrorPattern> AnalyzeCommonErrors(List<ExecutionLogEntry> entries)
        {
            var errorCounts = new Dictionary<string, int>();

            // Only failed executions that carry a non-empty message are counted, so failures
            // without a message never appear in CommonErrors.
            foreach (var entry in entries.Where(e => !e.Success && !string.IsNullOrEmpty(e.ErrorMessage)))
            {
                // Extract error type from error message (first word typically)
                var errorKey = ExtractErrorKey(entry.ErrorMessage!);
                // ExtractErrorKey returns null for empty input, which this check skips.
                if (!string.IsNullOrEmpty(errorKey))
                {
                    if (!errorCounts.ContainsKey(errorKey))
                    {
                        errorCounts[errorKey] = 0;
                    }
                    errorCounts[errorKey]++;
                }
            }

            // Keeps at most the ten most frequent keys, highest count first.
            return errorCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .Select(kvp => new CommonErrorPattern
                {
                    ErrorType = kvp.Key,
                    OccurrenceCount = kvp.Value
                })
                .ToList();
        }

        private string ExtractErrorKey(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                return null!;
            }

            // Extract common error patterns
            if (errorMessage.IndexOf("SELECT_SKETCH_FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "SELECT_SKETCH_FAILED";
            }
            if (errorMessage.IndexOf("FEATURECUT_FAILED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorMessage.IndexOf("FEATUREBOSS_FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "FEATURE_CREATION_FAILED";
            }
            if (errorMessage.IndexOf("validation failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "VALIDATION_FAILED";
            }
            if (errorMessage.IndexOf("NO_ACTIVE_DOC", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "NO_ACTIVE_DOC";
            }

            // Default: use first word
            var words = errorMessage.Split(new[] { ' ', ':', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // A message made only of separator characters leaves no words and falls back to
            // UNKNOWN_ERROR.
            return words.Length > 0 ? words[0] : "UNKNOWN_ERROR";
        }

        private List<ValidationIssuePattern> AnalyzeValidationIssues(List<ExecutionLogEntry> entries)
        {
            var issueCounts = new Dictionary<string, int>();

            foreach (var entry in entries)
            {
                if (entry.ValidationErrors != null)
                {
                    foreach (var error in entry.ValidationErrors)
                    {
                        // Validation errors with no Type are pooled under "UNKNOWN"; every error
                        // in every execution counts, successful runs included.
                        var issueKey = error.Type ?? "UNKNOWN";
                        if (!issueCounts.ContainsKey(issueKey))
                        {
                            issueCounts[issueKey] = 0;
                        }
                        issueCounts[issueKey]++;
                    }
                }
            }

            return issueCounts
                .OrderByDescending(kvp => kvp.Value)
                .Take(10)
                .Select(kvp => new ValidationIssuePattern
                {
                    IssueType = kvp.Key,
                    OccurrenceCount = kvp.Value
                })
                .ToList();
        }

        private List<string> GenerateRecommendations(FeedbackAnalysisResult result)
        {
            var recommendations = new List<string>();

            // Analyze success rate
            if (result.SuccessRate < 80)
            {
                recommendations.Add("Success rate is below 80%. Consider reviewing common errors and updating registry.");
            }

            // Check for sketch selection failures
            if (result.CommonErrors.Any(e => e.ErrorType == "SELECT_SKETCH_FAILED" && e.OccurrenceCount > 5))
            {
                recommendations.Add("Frequent sketch selection failures. Ensure ClearSelection2 is called before SelectByID2.");
            }

            // Check for signature mismatches
            if (result.ValidationIssues.Any(i => i.IssueType == "SIGNATURE_MISMATCH" && i.OccurrenceCount > 3))
            {
                recommendations.Add("Signature mismatches detected. Verify API signatures in the registry match the SolidWorks API year you target (e.g. 2020 vs 2025) and any api_by_year slices.");
            }

            // Check generation success
            if (result.FailedGenerations > result.SuccessfulGenerations)
            {
                recommendations.Add("More generation failures than successes. Review prompt engineering and registry context.");
            }

            return recommendations;
        }
    }

    /// <summary>
    /// Result of feedback analysis
    /// </summary>
    public class FeedbackAnalysisResult
    {
        public DateTime AnalysisDate { get; set; }
        public int DaysAnalyzed { get; set; }
        public int TotalExecutions { get; set; }
        public int SuccessfulExecutions { get; set; }
        public int FailedExecutions { get; set; }
        /// <summary>
        /// Percentage from 0 to 100, not a fraction.
        /// </summary>
        public double SuccessRate { get; set; }
        public int TotalGenerations { get; set; }
        public int SuccessfulGenerations { get; set; }
        public int FailedGenerations { get; set; }
        public List<CommonErrorPattern> CommonErrors { get; set; } = null!;
        public List<ValidationIssuePattern> ValidationIssues { get; set; } = null!;
        public List<string> Recommendations { get; set; } = null!;
        /// <summary>
        /// Set only when AnalyzePatterns caught an exception; a missing log file leaves it null.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Common error pattern
    /// </summary>
    public class CommonErrorPattern
    {
        public string? ErrorType { get; set; }
        public int OccurrenceCount { get; set; }
    }

    /// <summary>
    /// Validation issue pattern
    /// </summary>
    public class ValidationIssuePattern
    {
        public string? IssueType { get; set; }
        public int OccurrenceCount { get; set; }
    }
}
