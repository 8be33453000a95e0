/*
 * Runs the window's message loop on a single-threaded apartment thread, as Windows Forms needs.
 */
using System;
using System.Windows.Forms;

namespace zalnoLin
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.Run(new ProfGen());
    }
  }
}
