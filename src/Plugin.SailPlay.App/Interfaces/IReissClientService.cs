/*
 * Order events pushed into SendOrder are sent to Reiss by the implementation.
 */
using System.Reactive.Subjects;
using Plugin.SailPlay.App.Models.Reiss;

namespace Plugin.SailPlay.App.Interfaces;

public interface IReissClientService
{
    ISubject<RxOrderEvent> SendOrder { get; }
}
