using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;


namespace BelneDor
{
    public partial class App : Application
    {

     

    }
}
