namespace SolbeFen
{
  public partial class App
  {
  }
}
