/*
 * Name and value pair held as a mutable struct with public fields.
 */
namespace Core
{
  public struct Token
  {
    public string TokenName;
    public string TokenValue;

    public Token(string newTokenName, string newTokenValue)
    {
      TokenName = newTokenName;
      TokenValue = newTokenValue;
    }
  }
}
