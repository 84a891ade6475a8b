using System.Windows;

namespace TorneVel;

public partial class App : Application;
