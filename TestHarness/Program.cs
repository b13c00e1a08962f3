/*
 * Derives two alignment points from a set of known mount errors, passes them to the N-star solver,
 * then opens the testing form.
 */
using System;
using System.Windows.Forms;
using DalneLia;
using AstroUtils;

namespace TestHarness
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
            NStarAlignment nsa = new NStarAlignment();
            AlignmentResult ar = new AlignmentResult();

            // Fixed mount errors from which each point's measured position below is derived.
            ar.MountAzimuthAxisDeviationFromVertical = 1.23;
            ar.MountAzimuthAxisDeviationDirection = 122.0;
            ar.AltitudeOffset = 43.2;
            ar.AzimuthOffset = -3.4;

            AlignmentPoint ap1 = new AlignmentPoint(new AltAzPosition(45.0, 180.0), new AltAzPosition() );
            // The measured position starts empty and is replaced by the sky position run through
            // the transform.
            ap1.MeasuredPos = NStarAlignment.TransformSkyToMountPos(ap1, ar);

            AlignmentPoint ap2 = new AlignmentPoint(new AltAzPosition(45.0, 90.0), new AltAzPosition());
            ap2.MeasuredPos = NStarAlignment.TransformSkyToMountPos(ap2, ar);

            // Both points are added before CalculateAlignment, which works from the points added
            // so far.
            nsa.AddAlignmentPoint(ap1);
            nsa.AddAlignmentPoint(ap2);
            nsa.CalculateAlignment();


            Application.EnableVisualStyles();
			// This call must happen before any window is created, so it precedes Application.Run.
			Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TestingForm());
		}
	}
}
