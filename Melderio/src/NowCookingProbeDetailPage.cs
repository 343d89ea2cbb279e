/*
 * Shows one probe of a session: a detail view with gauges and graph above an edit view, both in a
 * scroll view. While the page is visible, it listens for the session's probe updates and starts
 * polling. An update for the same main sensor replaces the shown probe on the main thread. On
 * Android, touching the graph makes the scroll view ignore input until the touch ends, so dragging
 * across the graph does not scroll the page.
 */
using System;
using Xamarin.Forms;

namespace Melderio
{
	public class NowCookingProbeDetailPage : ContentPage
	{
		ProbeDetailView probeDetailView;
		ProbeEditView probeEditView;
		ScrollView scrollView;

        public MelderioSession Session { get; set; }
        public MelderioProbe Probe { get; set; }

        public NowCookingProbeDetailPage(MelderioSession session, MelderioProbe probe)
		{
            Session = session;
            Probe = probe;

            Padding = new Thickness(0);

			probeDetailView = new ProbeDetailView(false,false,true) {
				Probe = probe,
				Session = session,
				HeightRequest = 400,
            };

			probeEditView = new ProbeEditView (session,probe);

			scrollView = new ScrollView {
				Content = new StackLayout () {
					Spacing=0,
					Orientation=StackOrientation.Vertical,
					Children = {
						probeDetailView,
						probeEditView
					}
				}
			};

			probeDetailView.GraphTouchesBegan += ProbeDetail_GraphTouchesBegan;
			probeDetailView.GraphTouchesEnded += ProbeDetail_GraphTouchesEnded;

			BackgroundImage = "wood_bkd.png";

            Content = scrollView;
		}

        protected override void OnAppearing()
        {
            // The listener is added on each appearance and removed on each disappearance, so it is
            // only registered while the page is visible.
            Session.ProbeUpdatedListeners.Add(probeUpdated);
            Session.StartPolling();

            // When the probe's main sensor has no name, the session's string form is used as the
            // title.
            Title = Probe.Main.Name ?? Session.ToString();

			probeEditView.Probe = Probe;
            
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            Session.ProbeUpdatedListeners.Remove(probeUpdated);

            base.OnDisappearing();
        }

		void ProbeDetail_GraphTouchesEnded ()
		{
            if (Device.RuntimePlatform.Equals("Android"))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scrollView.InputTransparent = false;
                });
            }
		}

		void ProbeDetail_GraphTouchesBegan (SkiaSharp.SKPoint point)
		{
            if (Device.RuntimePlatform.Equals("Android"))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scrollView.InputTransparent = true;
                });
            }
        }

        void probeUpdated(MelderioProbe p)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Updates for other probes of the session are ignored by comparing main sensor
                // IDs.
                if (Probe.Main.ID == p.Main.ID)
                {
                    Probe = p;
                    probeDetailView.Probe = p;
                }
            });
        }
    }
}
