/*
 * Exception that also exposes name, message and stack as lowercase properties.
 */
using System;

namespace AlbeDor.MathLib; 

public class Error: Exception {
  public Error(string message): base(message) { }
  public string name => "Error";
  public string message => Message;
  public string stack => StackTrace;
}
