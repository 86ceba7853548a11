using System;
using System.Collections.Generic;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// A session created through IProfilerService: its id and the environment variables that make
    /// a started process profiled by it.
    /// </summary>
    public sealed class SessionInformation
    {
        public SessionInformation(SessionId id, IReadOnlyDictionary<string, string> environment)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            if (environment == null)
                throw new ArgumentNullException("environment");

            Id = id;
            Environment = environment;
        }

        public SessionId Id { get; private set; }

        public IReadOnlyDictionary<string, string> Environment { get; private set; }
    }

    /// <summary>
    /// Identifies a session for users of IProfilerService. It wraps the text of the profiler's own
    /// session id.
    /// </summary>
    public sealed class SessionId
    {
        private readonly string m_id;

        public SessionId(string id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            m_id = id;
        }

        public override string ToString()
        {
            return m_id;
        }
    }
}
