/*
 * A two-row grid: gauges on top, and below them a white stack with an optional session title and
 * notes, then the graph. Touches on the graph drive the gauges. While touching, they show the main
 * temperature, air temperature and time looked up at the touch's X position, and they return to
 * normal when the touch ends. After the gauges are updated, each touch event is raised again to
 * outside listeners. The Probe and Session setters push values into the child views, which only
 * exist once the constructor has run.
 */
using SkiaSharp;
using System;
using Xamarin.Forms;

namespace Melderio
{
	public class ProbeDetailView : Grid
	{
        public event GraphTouchesBeganHandler GraphTouchesBegan;
        public event GraphTouchesMovedHandler GraphTouchesMoved;
        public event GraphTouchesEndedHandler GraphTouchesEnded;
        
		ProbeDetailGraphView graph;
		ProbeGaugeView gauges;
		readonly Label titleLabel;
		readonly Label notesLabel;
		MelderioProbe probe;
		MelderioSession session;

        bool showSessionDetails { get; set; }

        public MelderioProbe Probe
		{
			get
			{
				return probe;
			}
			set
			{
				// The gauges get the probe and redraw at once, and the graph receives the same
				// probe.
				probe = value;
				gauges.Probe = probe;
				gauges.Update ();
				graph.Probe = probe;
				OnPropertyChanged ("Probe");
			}
		}

        public MelderioSession Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
                // The session must not be null. Notes are shown in upper case, and as empty text
                // when they are null.
                titleLabel.Text = session.Title;
                notesLabel.Text = session.Notes != null ? session.Notes.ToUpperInvariant() : "";
                OnPropertyChanged("Session");
            }
        }

        void updateGraphTouch(SKPoint point)
		{
			// With no Graphable yet, the gauges keep their previous values but still switch to
			// touching mode and redraw.
			if ( graph.Graphable != null ) {
				gauges.MainTemp = graph.Graphable.LookupMainTemp( point.X );
				gauges.AirTemp = graph.Graphable.LookupAirTemp( point.X );
				gauges.Time = graph.Graphable.LookupTime( point.X );
			}
			gauges.Touching = true;
			gauges.Update ();
		}

		void stopGraphTouch()
		{
			gauges.Touching = false;
			gauges.Update ();
		}

		public ProbeDetailView( bool showSessionDetails, bool showMax, bool showEdit)
		{
            titleLabel = new Label { HorizontalTextAlignment = TextAlignment.Center, FontSize = 19, TextColor = Color.Black, FontAttributes=FontAttributes.Bold, LineBreakMode=LineBreakMode.NoWrap};
            notesLabel = new Label { HorizontalTextAlignment = TextAlignment.Center, FontSize = 8, TextColor = Color.Gray, LineBreakMode=LineBreakMode.NoWrap};
			this.showSessionDetails = showSessionDetails;
            
            ColumnSpacing = 0;
			RowSpacing = 0;
			
			gauges = new ProbeGaugeView ( ) { ShowMax = showMax};
			graph = new ProbeDetailGraphView ();
			graph.HeightRequest = 200;

			graph.GraphTouchesBegan += (point) => {
				updateGraphTouch (point);
				GraphTouchesBegan?.Invoke (point);
            };

			graph.GraphTouchesMoved += (point) => {
				updateGraphTouch (point);
				GraphTouchesMoved?.Invoke (point);
            };

			graph.GraphTouchesEnded += () => {
				gauges.Touching = false;
				stopGraphTouch ();
				GraphTouchesEnded?.Invoke ();
            };

			ColumnDefinitions = new ColumnDefinitionCollection  { 
                new ColumnDefinition { Width = GridLength.Auto }
			};

			RowDefinitions = new RowDefinitionCollection { 
				new RowDefinition { },
				new RowDefinition { }
			};

			int row = 0;

            Children.Add(gauges, 0, row++);

			var graphLayout = new StackLayout (){ Spacing=0, BackgroundColor=Color.White} ;

			Children.Add (graphLayout, 0, row++);

            // Both labels are always created and kept current by the Session setter, but they are
            // only added to the layout when showSessionDetails is true.
            if (showSessionDetails)
            {
                graphLayout.Children.Add(titleLabel);
                graphLayout.Children.Add(notesLabel);
            }

            graphLayout.Children.Add (graph);
        }
    }
}
