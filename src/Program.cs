/*
 * Runs the message loop of one HDDApplicationContext on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace HddActivity
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new HDDApplicationContext());
        }
    }
}
