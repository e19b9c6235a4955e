/*
 * Holds an automatic destination together with a timestamp; both are set once by the constructor
 * and exposed read-only.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
 public class AutomaticDestinationWithTimestamp
 {
  private readonly AutomaticDestination _automaticDestination;
  private readonly DateTime _timestamp;

  public AutomaticDestination AutomaticDestination { get { return _automaticDestination; } }
  public DateTime Timestamp { get { return _timestamp; } }

  /// <summary>
  /// Neither argument is checked, so a null destination is stored as given.
  /// </summary>
  public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
  {
   _automaticDestination = automaticDestination;
   _timestamp = timestamp;
  }
 }
}
