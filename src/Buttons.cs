using System.Windows.Controls;

namespace FileToSQLServer
{
  //Each one is drawn by its style: PlayButton.xaml, CheckMarkButton.xaml, ErrorCrossButton.xaml
  public class PlayButton : Button
  {
  }

  public class CheckMarkButton : Button
  {
  }

  public class ErrorCrossButton : Button
  {
  }
}
