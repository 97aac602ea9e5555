using System;
using System.Runtime.InteropServices;
using Fennotor.Interop.UniV3.UserConnections;
using System.Windows;
using System.Windows.Interop;

namespace SmartdokOrderTab
{
    /// <summary>
    /// Plugin entry point for the host platform
    /// </summary>
    [ComVisible(true)]
    [Guid("73F61E7E-2585-4077-888C-A2EB023952FD")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SmartdokOrderLib
    {
        SmartdokOrderForm Window;

        IUniClientConnection Connection { get; set; }


        /// <summary>
        /// Set this in order to pass the Fennotor.Interop.UniV3 US object
        /// </summary>
        public object us
        {
            get { return Connection.US; }
            // The cast to dynamic makes the helper overload be chosen at runtime from the actual
            // US object type.
            set { Connection = ConnectionHelper.CreateUniClientConnectionFromUS((dynamic)value); }

        }

        /// <summary>
        /// Called by the host whenever its main window is about to be closed.
        /// Return true to allow closing of main window, false to prevent it from being closed
        /// </summary>
        /// <returns></returns>
        public bool CheckSave()
        {
            return true;
        }

        public bool SaveData(int currentNo) { return true; }


        /// <summary>
        /// The method attached to the menu entry under the Plugin menu button
        /// </summary>
        public bool Activate()
        {
            // Connection is set only through the us property; without it no form can be built.
            if (Connection == null)
            {
           
                return false;
            }
            SmartdokOrderForm win = new SmartdokOrderForm(Connection);


            // ShowDialog blocks until the form is closed, so true is returned only afterwards.
            win.ShowDialog();

            return true;
        } // end of function Activate

        /// <summary>
        /// Used by DX plugin system for plugin to get a shell window
        /// </summary>
        /// <returns>HWND for a window</returns>
        public IntPtr ActivateForDx()
        {
            // IntPtr.Zero tells the host no window was created.
            if (Connection == null)
                return IntPtr.Zero;
            try
            {
                Window = new SmartdokOrderForm(Connection);
                
                Window.Width = 100;
                Window.Height = 100;
                Window.HorizontalAlignment = HorizontalAlignment.Left;
                Window.VerticalAlignment = VerticalAlignment.Top;
                Window.Show();
                var windowInteropHelper = new WindowInteropHelper(Window);
                // EnsureHandle returns the HWND, creating it if needed, so the host gets a valid
                // handle to embed.
                return windowInteropHelper.EnsureHandle();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Used as an event handler from DX plugin system
        /// </summary>
        /// <param name="no">The current selected order number</param>
        /// <returns>Whether we allow Dx to close the current order</returns>
        public bool SetCurrent(int no) { return SetOrderNumber(no); }

        public bool Clear() { return false; }

        public bool SetOrderNumber(Int32 orderNr)
        {
            try
            {
                // Window is assigned only by ActivateForDx, so before that call it is null; the
                // exception is caught, shown to the user, and false is returned.
                Window.SetOrder(orderNr);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return false;
        }

    } // end of class SmartdokOrderLib
}
