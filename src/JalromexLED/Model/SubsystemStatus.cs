/*
 * Keeps one subsystem's current error and warning and links statuses into a tree, so a parent
 * reports its children's state. Setting Parent moves a status from one parent's child list to
 * another's. HasErrors, HasWarnings and ToString walk downward through copies of the child lists,
 * reading each node under its own lock. An Event holds a class, a title and either details text or
 * an exception whose message chain is formatted when shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalromexLED.Model
{
    /// <summary>
    /// The error and warning of one subsystem. A status whose Parent is set shows in that parent's
    /// HasErrors, HasWarnings and ToString. Set on the receive and timer threads, read on the UI
    /// thread, so every access takes the lock.
    /// </summary>
    public class SubsystemStatus
    {
        public enum EventClass
        {
            Critical,
            CONNECTION_ERROR
        }

        public class Event
        {
            private readonly string m_title;
            private readonly string m_details;
            private readonly Exception m_exception;

            /// <summary>
            /// m_details stays null; ToString builds the details from the exception chain instead.
            /// </summary>
            public Event(EventClass eventClass, string title, Exception exception)
            {
                Class = eventClass;
                m_title = title;
                m_exception = exception;
            }

            public Event(EventClass eventClass, string title, string details)
            {
                Class = eventClass;
                m_title = title;
                m_details = details;
            }

            public EventClass Class { get; private set; }

            public string ToString(string separator)
            {
                // E.g. title "Link lost" with exception "Socket closed" wrapping "Timeout" and
                // separator "; " gives "Link lost; Socket closed; Timeout"; empty details give
                // just the title.
                string details = m_exception != null ? formatException(m_exception, separator) : m_details;
                return String.IsNullOrEmpty(details) ? m_title : m_title + separator + details;
            }
        }

        /// <summary>
        /// Guards m_error, m_warning and m_children; a child list is changed under its owner's
        /// lock, not the child's.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly List<SubsystemStatus> m_children = new List<SubsystemStatus>();
        private SubsystemStatus m_parent;
        private Event m_error;
        private Event m_warning;

        public SubsystemStatus Parent
        {
            get { return m_parent; }
            set
            {
                // Leaving the old parent before joining the new one keeps a status in one child
                // list at a time; null just detaches it.
                if (m_parent != null)
                    lock (m_parent.m_lock)
                        m_parent.m_children.Remove(this);
                m_parent = value;
                if (value != null)
                    lock (value.m_lock)
                        value.m_children.Add(this);
            }
        }

        public Event Error
        {
            get { lock (m_lock) return m_error; }
            // Replaces any earlier error, so a status holds at most one.
            set { lock (m_lock) m_error = value; }
        }

        public Event Warning
        {
            get { lock (m_lock) return m_warning; }
            set { lock (m_lock) m_warning = value; }
        }

        public void clearError()
        {
            Error = null;
        }

        public void clear()
        {
            // Clears both fields; children keep their own events.
            lock (m_lock)
            {
                m_error = null;
                m_warning = null;
            }
        }

        public bool HasErrors
        {
            // A child's error makes every ancestor report errors. Children is a copy taken under
            // this lock, so the lock is released before the children are asked.
            get { return Error != null || Children.Any(c => c.HasErrors); }
        }

        public bool HasWarnings
        {
            get { return Warning != null || Children.Any(c => c.HasWarnings); }
        }

        private List<SubsystemStatus> Children
        {
            // The copy lets callers iterate while other threads add or remove children.
            get { lock (m_lock) return new List<SubsystemStatus>(m_children); }
        }

        /// <summary>
        /// The errors of this status and of its children, each as its title then its details.
        /// </summary>
        public string ToString(string separator)
        {
            var errors = new List<string>();
            Event error = Error;
            if (error != null)
                errors.Add(error.ToString(separator));
            // Children without errors are skipped, so no empty entries are joined; a child's
            // string already holds its descendants' errors.
            foreach (SubsystemStatus child in Children)
            {
                if (child.HasErrors)
                    errors.Add(child.ToString(separator));
            }
            // Nothing in error gives an empty string; e.g. errors "A" here and "B" in a child with
            // "; " give "A; B".
            return String.Join(separator, errors);
        }

        /// <summary>
        /// The message of e and of each inner exception.
        /// </summary>
        public static string formatException(Exception e, string separator)
        {
            var messages = new List<string>();
            // Walks the InnerException chain, outermost message first.
            for (; e != null; e = e.InnerException)
                messages.Add(e.Message);
            return String.Join(separator, messages);
        }
    }
}
