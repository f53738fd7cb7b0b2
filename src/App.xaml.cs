using System.Windows;

namespace ZalbeVo;

public partial class App : Application;
