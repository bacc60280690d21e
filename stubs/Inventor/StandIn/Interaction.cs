// Stand-in for Inventor's command manager: control definitions, interactions with mouse events raised by the
// host's graphics view, interaction graphics kept in memory, and picks answered by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor.StandIn
{
    public sealed class StandInCommandManager : CommandManager
    {
        private readonly StandInApplication m_application;

        internal StandInCommandManager(StandInApplication application)
        {
            m_application = application;
        }

        public StandInControlDefinitions ControlDefinitions { get; } = new StandInControlDefinitions();
        ControlDefinitions CommandManager.ControlDefinitions => ControlDefinitions;

        /// <summary>The running interaction, which receives the graphics view's mouse events.</summary>
        public StandInInteractionEvents ActiveInteraction { get; internal set; }

        public InteractionEvents CreateInteractionEvents() => new StandInInteractionEvents(this);

        /// <summary>Esc in the graphics view: ends the running interaction.</summary>
        public void TerminateActiveInteraction() => ActiveInteraction?.Terminate();

        /// <summary>
        /// Who answers a pick: the host lets the user click an entity, a test names one. It returns the entity, or
        /// null when the pick is cancelled (Esc or <see cref="StopActiveCommand"/>).
        /// </summary>
        public Func<SelectionFilterEnum, string, object> PickHandler { get; set; }

        /// <summary>Raised by <see cref="StopActiveCommand"/>, for the host to end a pick it waits on.</summary>
        public event EventHandler ActiveCommandStopped;

        public object Pick(SelectionFilterEnum Filter, string Prompt)
        {
            m_application.StatusBarText = Prompt;
            try
            {
                // With no PickHandler set, Pick returns null at once instead of waiting for a
                // selection as Inventor does; the prompt shows on the status bar only while the
                // handler runs.
                return PickHandler?.Invoke(Filter, Prompt);
            }
            finally
            {
                m_application.StatusBarText = string.Empty;
            }
        }

        public void StopActiveCommand()
        {
            TerminateActiveInteraction();
            ActiveCommandStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class StandInInteractionEvents : InteractionEvents
    {
        private readonly StandInCommandManager m_commandManager;

        internal StandInInteractionEvents(StandInCommandManager commandManager)
        {
            m_commandManager = commandManager;
        }

        public event InteractionEventsSink_OnTerminateEventHandler OnTerminate;

        public StandInMouseEvents MouseEvents { get; } = new StandInMouseEvents();
        public StandInInteractionGraphics InteractionGraphics { get; } = new StandInInteractionGraphics();
        MouseEvents InteractionEvents.MouseEvents => MouseEvents;
        InteractionGraphics InteractionEvents.InteractionGraphics => InteractionGraphics;

        public void Start()
        {
            if (m_commandManager.ActiveInteraction != null && !ReferenceEquals(m_commandManager.ActiveInteraction, this))
            {
                m_commandManager.ActiveInteraction.Terminate();
            }

            m_commandManager.ActiveInteraction = this;
        }

        public void Stop()
        {
            if (ReferenceEquals(m_commandManager.ActiveInteraction, this))
            {
                m_commandManager.ActiveInteraction = null;
            }
        }

        internal void Terminate()
        {
            OnTerminate?.Invoke();
            Stop();
        }
    }

    public sealed class StandInMouseEvents : MouseEvents
    {
        public event MouseEventsSink_OnMouseClickEventHandler OnMouseClick;
        public event MouseEventsSink_OnMouseMoveEventHandler OnMouseMove;

        public bool MouseMoveEnabled { get; set; }

        /// <summary>The cursor moved over the view to a pixel position.</summary>
        public void RaiseMouseMove(StandInView view, double x, double y)
        {
            if (MouseMoveEnabled)
            {
                var viewPosition = new StandInPoint2d(x, y);
                // Every move is reported with the left button and no shift keys, whatever the real
                // state, whereas Inventor passes the buttons and keys actually held.
                OnMouseMove?.Invoke(MouseButtonEnum.kLeftMouseButton, ShiftStateEnum.kShiftStateNone, view.ViewToModelSpace(viewPosition), viewPosition, view);
            }
        }

        public void RaiseMouseClick(StandInView view, MouseButtonEnum button, double x, double y)
        {
            var viewPosition = new StandInPoint2d(x, y);
            OnMouseClick?.Invoke(button, ShiftStateEnum.kShiftStateNone, view.ViewToModelSpace(viewPosition), viewPosition, view);
        }
    }

    public sealed class StandInInteractionGraphics : InteractionGraphics
    {
        public StandInClientGraphics PreviewClientGraphics { get; } = new StandInClientGraphics();
        public StandInGraphicsDataSets GraphicsDataSets { get; } = new StandInGraphicsDataSets();
        ClientGraphics InteractionGraphics.PreviewClientGraphics => PreviewClientGraphics;
        GraphicsDataSets InteractionGraphics.GraphicsDataSets => GraphicsDataSets;
    }

    public sealed class StandInClientGraphics : ClientGraphics
    {
        private readonly List<StandInGraphicsNode> m_nodes = new List<StandInGraphicsNode>();

        public int Count => m_nodes.Count;
        public GraphicsNode this[int Index] => m_nodes[Index - 1];

        /// <summary>
        /// The ID argument is ignored and the node carries no ID, unlike Inventor, where the new
        /// node takes that ID.
        /// </summary>
        public GraphicsNode AddNode(int ID)
        {
            var node = new StandInGraphicsNode(this);
            m_nodes.Add(node);
            return node;
        }

        public IEnumerator GetEnumerator() => m_nodes.ToList().GetEnumerator();

        internal void Remove(StandInGraphicsNode node) => m_nodes.Remove(node);
    }

    public sealed class StandInGraphicsNode : GraphicsNode
    {
        private readonly StandInClientGraphics m_owner;

        internal StandInGraphicsNode(StandInClientGraphics owner)
        {
            m_owner = owner;
        }

        public List<StandInLineGraphics> Lines { get; } = new List<StandInLineGraphics>();

        public LineGraphics AddLineGraphics()
        {
            var line = new StandInLineGraphics();
            Lines.Add(line);
            return line;
        }

        public void Delete() => m_owner.Remove(this);
    }

    public sealed class StandInLineGraphics : LineGraphics
    {
        public GraphicsCoordinateSet CoordinateSet { get; set; }
        public GraphicsColorSet ColorSet { get; set; }
        public ColorBindingEnum ColorBinding { get; set; }
        public bool BurnThrough { get; set; }
        public int DepthPriority { get; set; }
        public int LineWeight { get; set; }
        public double LineScale { get; set; }
    }

    public sealed class StandInGraphicsDataSets : GraphicsDataSets
    {
        private readonly List<GraphicsDataSet> m_sets = new List<GraphicsDataSet>();

        public int Count => m_sets.Count;
        public GraphicsDataSet this[int Index] => m_sets[Index - 1];

        /// <summary>
        /// Both creators ignore their ID argument, so sets are told apart only by position, unlike
        /// Inventor, where each data set takes the ID it was created with.
        /// </summary>
        public GraphicsCoordinateSet CreateCoordinateSet(int ID) => Add(new StandInCoordinateSet(this));

        public GraphicsColorSet CreateColorSet(int ID) => Add(new StandInColorSet(this));

        public IEnumerator GetEnumerator() => m_sets.ToList().GetEnumerator();

        internal void Remove(GraphicsDataSet set) => m_sets.Remove(set);

        private T Add<T>(T set) where T : GraphicsDataSet
        {
            m_sets.Add(set);
            return set;
        }
    }

    public sealed class StandInCoordinateSet : GraphicsCoordinateSet, GraphicsDataSet
    {
        private readonly StandInGraphicsDataSets m_owner;

        internal StandInCoordinateSet(StandInGraphicsDataSets owner)
        {
            m_owner = owner;
        }

        public SortedDictionary<int, Point> Points { get; } = new SortedDictionary<int, Point>();

        public void Add(int Index, Point Point) => Points[Index] = Point;

        public void Delete() => m_owner.Remove(this);
    }

    public sealed class StandInColorSet : GraphicsColorSet, GraphicsDataSet
    {
        private readonly StandInGraphicsDataSets m_owner;

        internal StandInColorSet(StandInGraphicsDataSets owner)
        {
            m_owner = owner;
        }

        public SortedDictionary<int, System.Drawing.Color> Colors { get; } = new SortedDictionary<int, System.Drawing.Color>();

        public void Add(int Index, byte Red, byte Green, byte Blue) => Colors[Index] = System.Drawing.Color.FromArgb(Red, Green, Blue);

        public void Delete() => m_owner.Remove(this);
    }
}
