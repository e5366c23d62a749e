/*
 * Static fields that every part of the MainWindow partial class can reach for shared window and
 * page state; apart from the folder path and screen information, they start as null or zero.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace GalneNo
{ 
  public  partial class MainWindow: Window, INotifyPropertyChanged
  {
    /// <summary>
    /// Built once at type initialization: the Documents folder under the path in the PUBLIC
    /// environment variable.
    /// </summary>
    public static string dir = System.IO.Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Documents");
    
    public static MainWindow mw = null;
    public static ScreenInformations SCREEN = new ScreenInformations();

    public static Page curFrame = null;
    public static int  NAV_PANEL_H = 0;

    public static Button act_button = null;

    static public Brush defbrush = null;
  } // end class MainWindow

} // end ns
