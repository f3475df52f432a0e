/*
 * Base for analyzer tasks. It stores the id, the dependency list and the optional parameter string
 * given at construction, leaves Execute to each subclass, and lets a task print ATL messages.
 */
using System;
using System.Collections.Generic;

using Intel.SUR.Common;

namespace AnalyzerTask
{
    public abstract class AnalyzerTaskBase
    {
        protected readonly string id;
        protected readonly List<string> dependencies;
        protected readonly string paramString;

        protected AnalyzerTaskBase(string id, List<string> dependencies, string paramString = null)
        {
            this.id = id;
            this.dependencies = dependencies;
            this.paramString = paramString;
        }

        public abstract void Execute(AnalyzerTaskExecutionOptions options);

        public void LogAtlMessage(SvcLogger.LogLevel level, SvcLogger.AtlErrorCodes code, string message, string source)
        {
            // Writes straight to standard error rather than through options.Logger, so the line
            // appears even when no logger is supplied.
            Console.Error.WriteLine($"ATL {level} {code} {source}: {message}");
        }
    }
}
