using System;

namespace Infragistics.Documents.Parsing
{
    /// <summary>
    /// A <see cref="LanguageBase"/> that allows a user to handle events
    /// in order to create a language parser.
    /// </summary>
    public class CustomLanguage : LanguageBase
    {
        #region Private Members

        /// <summary>
        /// Backing field for GlobalAmbiguityDetected; it is null while there are no subscribers,
        /// and it is only ever replaced as a whole by the add and remove accessors.
        /// </summary>
        private EventHandler<GlobalAmbiguityDetectedEventArgs> _globalAmbiguityDetected;

        #endregion Private Members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomLanguage"/> class.
        /// </summary>
        /// <param name="grammar"><see cref="Grammar"/> describing the language to parse.</param>
        public CustomLanguage(Grammar grammar) : base(grammar) { }

        #endregion Constructor

        #region Base class overrides

        /// <inheritdoc/>
        protected override internal void OnGlobalAmbiguityDetected(GlobalAmbiguityContext context)
        {
            // Copy the field once so that a handler removed on another thread between the null
            // check and the call cannot leave a null delegate to invoke.
            EventHandler<GlobalAmbiguityDetectedEventArgs> handler = _globalAmbiguityDetected;

            // With no subscribers nothing is raised and no event-args object is allocated.
            if (null != handler)
            {
                // Every call creates fresh event args around the given context, so each raise has
                // its own args object. Handlers run in subscription order on the thread that
                // detected the ambiguity, and an exception from a handler propagates to the
                // parser.
                handler(this, new GlobalAmbiguityDetectedEventArgs(context));
            }
        }

        #endregion Base class overrides

        #region Public Events

        /// <summary>
        /// This event is raised when the global parsing function runs into an ambiguity.
        /// </summary>
        /// <remarks>
        /// <para class="body">
        /// <see cref="GlobalAmbiguityDetected"/> events are raised when the global parsing function detects
        /// an ambiguous situation. An example of an ambiguous situation occurs when the global parse function
        /// chooses one subexpression from several matching alternatives: It simply does not know which alternative is
        /// the correct one, rather the parser itself is being ambiguous.
        /// </para>
        /// <para class="body">
        /// See <see cref="GlobalAmbiguityDetectedEventArgs"/> for more information specific to this event.
        /// </para>
        /// <example>
        /// In this context the rule term &quot;alternative&quot; refers to forced, selective alternatives
        /// such as the &quot;upArrow wrapup or push or end&quot; part of Example Rule No. 3 (shown below).
        /// 
        /// <code title="Example Rule No. 3" hideButton="true" hideSelection="true">
        /// &lt;rule&gt;
        ///     &lt;seq&gt;
        ///         &lt;tok ref="stateChangeStatementStart"/&gt;
        ///         &lt;or&gt;
        ///             &lt;tok ref="wrapupKeyword"/&gt;
        ///             &lt;tok ref="pushKeyword"/&gt;
        ///             &lt;tok ref="endKeyword"/&gt;
        ///             &lt;!-- No matter which alternative, it is an upArrow statement start --&gt;
        ///             &lt;tok ref="upArrowStatementStart"/&gt;
        ///             &lt;tok ref="backAndUpKeyword"/&gt;
        ///             &lt;tok ref="backAndUpWithKeyword"/&gt;
        ///             &lt;tok ref="upArrowKeyword"/&gt;
        ///             &lt;tok ref="upWhenFinishedKeyword"/&gt;
        ///         &lt;/or&gt;
        ///     &lt;/seq&gt;
        /// &lt;/rule&gt;
        /// </code>
        /// 
        /// The other alternative is when the outcome of a given situation is the fact that the parser
        /// is not sure what to do next. Take the language being &quot;a&quot;, &quot;a*&quot;, &quot;a+&quot;
        /// with the following respective grammar...
        /// <code title="Ambiguous Example" hideButton="true" hideSelection="true">
        /// &lt;grammar&gt;
        ///     &lt;rule name="language"&gt;&lt;ref name="expr"/&gt;&lt;/rule&gt;
        ///     &lt;rule name="expr"&gt;&lt;alt&gt;&lt;ref name="term"/&gt;&lt;ref name="factor"/&gt;&lt;!--&lt;ref name="unary"/&gt;--&gt;&lt;/alt&gt;&lt;/rule&gt;
        ///     &lt;rule name="unary"&gt;&lt;alt&gt;&lt;ref name="star"/&gt;&lt;ref name="plus"/&gt;&lt;ref name="plus_or_star"/&gt;&lt;/alt&gt;&lt;/rule&gt;
        ///     &lt;rule name="term"&gt;&lt;ref name="a"/&gt;&lt;/rule&gt;
        ///     &lt;rule name="factor"&gt;&lt;alt&gt;&lt;ref name="term"/&gt;&lt;ref name="unary"/&gt;&lt;/alt&gt;&lt;/rule&gt;
        ///     &lt;rule name="star"&gt;&lt;tok ref="star"/&gt;&lt;/rule&gt;
        ///     &lt;rule name="plus"&gt;&lt;tok ref="plus"/&gt;&lt;/rule&gt;
        ///     &lt;rule name="plus_or_star"&gt;&lt;tok ref="plus"/&gt;&lt;tok ref="star"/&gt;&lt;/rule&gt;
        ///     &lt;rule name="a"&gt;&lt;tok ref="a"/&gt;&lt;/rule&gt;
        /// &lt;/grammar&gt;
        /// </code>
        /// 
        /// The bottom portion of this grammar excluded by the &quot;&lt;!--&quot; and 
        /// &quot;--&gt;&quot; comment delinidator characters is key. This would cause an Ambiguous
        /// Situation when parsing terminal &quot;a*&quot; or &quot;a+&quot;. At this point the
        /// parser is no longer being ambiguous by selecting an alternative subexpression; It does
        /// not know which expression within the alernative rule is the correct one, and therefore raises
        /// the <see cref="GlobalAmbiguityDetected"/> event.
        /// </example>
        /// </remarks>
        /// <seealso cref="GlobalAmbiguityDetectedEventArgs"/>
        /// <seealso cref="GlobalAmbiguityContext"/>
        public event EventHandler<GlobalAmbiguityDetectedEventArgs> GlobalAmbiguityDetected
        {
            add
            {
                EventHandler<GlobalAmbiguityDetectedEventArgs> _value;
                EventHandler<GlobalAmbiguityDetectedEventArgs> _comparand = _globalAmbiguityDetected;

                // Lock-free add: a new combined delegate is built from a snapshot and published
                // only if the field still holds that snapshot, so subscriptions racing on other
                // threads are never lost.
                do
                {
                    _value = _comparand;
                    // Delegate.Combine returns a new invocation list rather than changing the
                    // existing one, so handlers already copied by a running raise are unaffected.
                    // Adding null returns the current list unchanged.
                    EventHandler<GlobalAmbiguityDetectedEventArgs> _newValue = (EventHandler<GlobalAmbiguityDetectedEventArgs>)System.Delegate.Combine((System.Delegate)_value, (System.Delegate)value);
                    // CompareExchange returns the value the field held before the call; if it
                    // differs from the snapshot, another thread changed the field first and the
                    // loop retries with that newer value as the base.
                    _comparand = System.Threading.Interlocked.CompareExchange<EventHandler<GlobalAmbiguityDetectedEventArgs>>(ref _globalAmbiguityDetected, _newValue, _value);
                }
                while (_comparand != _value);

            }
            remove
            {
                EventHandler<GlobalAmbiguityDetectedEventArgs> _value;
                EventHandler<GlobalAmbiguityDetectedEventArgs> _comparand = _globalAmbiguityDetected;

                // Same retry loop as add, with Delegate.Remove in place of Combine.
                do
                {
                    _value = _comparand;
                    // Delegate.Remove takes out the last occurrence of the handler's invocation
                    // list; if it is not present the list comes back unchanged, and removing the
                    // only handler yields null, leaving the event with no subscribers.
                    EventHandler<GlobalAmbiguityDetectedEventArgs> _newValue = (EventHandler<GlobalAmbiguityDetectedEventArgs>)System.Delegate.Remove((System.Delegate)_value, (System.Delegate)value);
                    _comparand = System.Threading.Interlocked.CompareExchange<EventHandler<GlobalAmbiguityDetectedEventArgs>>(ref _globalAmbiguityDetected, _newValue, _value);
                }
                while (_comparand != _value);
            }
        }

        #endregion Public Events
    }
}
