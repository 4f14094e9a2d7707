using System;
using System.Linq;
using System.Threading;
using DimIQ;
using Microsoft.Win32;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Does what SolidWorks does for an add-in, and no more: opens a small two-sheet drawing with a few issues,
/// loads Dim IQ through ConnectToSW, raises the open, idle, sheet-change and save events, and unloads it.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // A new install: the settings key exists, so every check reads as switched on.
        Registry.CurrentUser.CreateSubKey(AppSettings.SETTINGS_KEY_PATH);

        var app = new SldWorks();
        var addin = new SwAddin();
        addin.ConnectToSW(app, 1);

        app.OpenDoc(MakeDrawing());
        Idle(app);

        ((DrawingDoc)app.ActiveDoc).ActivateSheet("Sheet2");
        Idle(app);

        app.ActiveDoc.Save();
        Console.WriteLine($"Stored in the drawing: {app.ActiveDoc.ThirdPartyStreams["DimIQ"].Length} bytes of drawing data.");

        foreach (var toast in NotificationManager.Shown.Where(t => t.Content.Title == "Dim IQ Found Drawing Issues"))
            Console.WriteLine($"Save toast: {toast.Content.Message}");

        try
        {
            addin.DisconnectFromSW();
        }
        catch (ArgumentException)
        {
            // The stand-in host is not a COM object, so its final Marshal.ReleaseComObject refuses it.
        }
    }

    /// <summary>SolidWorks raises idle whenever it waits; the add-in reads sheets on threads of its own.</summary>
    private static void Idle(SldWorks app)
    {
        for (int i = 0; i < 4; i++)
        {
            app.Idle();
            Thread.Sleep(800);
        }
    }

    private static DrawingDoc MakeDrawing()
    {
        var dwg = new DrawingDoc(@"C:\Drawings\Bracket.SLDDRW");
        var sheet1 = dwg.AddSheet("Sheet1");
        var front = sheet1.AddView(new View { Name = "Drawing View1", Position = new[] { 0.1, 0.1 } });
        front.Add(new Note { Name = "Note1", Text = "REMOVE ALL BURRS AND SHARP EDJES" })
             .Add(new DisplayDimension { Name = "D1@Drawing View1", Text = "25", Dimension = new Dimension { Name = "D1", SystemValue = 0.025 } })
             .Add(new DisplayDimension { Name = "D2@Drawing View1", Text = "12 (override)", Override = true, Dimension = new Dimension { Name = "D2", SystemValue = 0.012 } })
             .Add(new DatumTag { Name = "Datum A", Label = "A" })
             .Add(new DatumTag { Name = "Datum C", Label = "C" });
        front.DisplayDimensions[0].Annotation.Dangling = true;

        var sheet2 = dwg.AddSheet("Sheet2");
        sheet2.AddView(new View { Name = "Drawing View2", Visible = false });
        sheet2.AddView(new View { Name = "Detail View B", Type = (int)swDrawingViewTypes_e.swDrawingDetailView, Detail = new DetailCircle { Label = "B" } });
        return dwg;
    }
}
