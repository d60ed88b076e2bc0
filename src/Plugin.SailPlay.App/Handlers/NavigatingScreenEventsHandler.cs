/*
 * Hooks the plugin into three front-end events: navigation to the payment screen, screen changes,
 * and a loyalty button on the order editor. On the way to payment it runs a fixed sequence of
 * steps, each timed and logged: a YPay confirmation view, the SailPlay attribute, send and
 * discount steps, adding the guest's first name to item comments, an OEM loyalty call, and finally
 * an optional YPay payment item. When the order editor opens, it clears SailPlay preferences and
 * removes the name comments unless the order is marked as sent, then shows a loyalty view. All
 * subscriptions live in one CompositeDisposable that Dispose releases.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Ninject;
using Plugin.Sdk.Extensions;
using Plugin.SailPlay.App.Common;
using Plugin.SailPlay.App.Extensions;
using Plugin.SailPlay.App.Extensions.Order;
using Plugin.SailPlay.App.Extensions.Order.SailPlay;
using Plugin.SailPlay.App.Extensions.Session;
using Plugin.SailPlay.App.Helpers;
using Plugin.SailPlay.App.Interfaces;
using Plugin.SailPlay.App.Models.Reiss;
using Plugin.SailPlay.App.Wpf.Views;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using static Plugin.Sdk.Extensions.IntExtension;

namespace Plugin.SailPlay.App.Handlers;

public sealed class NavigatingScreenEventsHandler : IDisposable
{
    /// <summary>
    /// Holds both notification subscriptions and the button registration, so disposing it detaches
    /// all three handlers at once.
    /// </summary>
    private readonly CompositeDisposable _disposable;
    private readonly IReissClientService _reissService;

    public NavigatingScreenEventsHandler()
    {
        // Captured once at construction and used by OnScreenChanged, while the payment path reads
        // PluginContext.ReissClientService afresh on each call.
        _reissService = PluginContext.ReissClientService;
        _disposable = new CompositeDisposable
        {
            PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen),
            PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged),
            PluginContext.Operations.AddButtonToOrderEditScreen(CultureHelper.GetCultureString("string_loyalty_program"), OnOrderScreenButton),
        };
    }

    public void Dispose()
    {
        _disposable?.Dispose();
    }

    /// <summary>
    /// Runs the action synchronously between two log entries. There is no try/finally, so if the
    /// action throws, only the start entry is written and the exception propagates to the caller.
    /// </summary>
    private void ExecuteMethodWithStopwatch(string orderInfo, string method, string funcInfo, Action action)
    {
        Log.Information("[{handler}:{order}:{method}] - start action. {info}.", nameof(NavigatingScreenEventsHandler), orderInfo, method, funcInfo);

        var sw = new Stopwatch();
        sw.Start();

        action();

        sw.Stop();

        Log.Information("[{handler}:{order}:{method}] - complete action. {info}. Elapsed: {elapsed}", nameof(NavigatingScreenEventsHandler), orderInfo, method, funcInfo, sw.Elapsed);
    }

    /// <summary>
    /// Resets SailPlay preferences on the current order, then opens the action selector view for
    /// it.
    /// </summary>
    private void OnOrderScreenButton((IOrder order, IOperationService operationService, IViewManager viewManager) arg)
    {
        try
        {
            // Returning here still runs the outer finally, so the view session is closed even for
            // delivery orders.
            if (arg.order is IDeliveryOrder)
                return;

            try
            {
                // Runs in its own edit session. InvalidOperationException is ignored and other
                // failures are only logged, so the view below opens whatever the outcome.
                _ = arg.operationService.CreateEditSession()
                    .ClearSailPlayPrefers(arg.order)
                    .SubmitChanges(arg.operationService);
            }
            catch (InvalidOperationException)
            {
                // nothing
            }
            catch (Exception e)
            {
                Log.Information(e, e.Message);
            }
            finally
            {
                // Runs in the inner finally; the outer finally then calls Close, so Close always
                // comes after ShowView has returned.
                PluginContext.ViewSession.ShowView(() =>
                    ActionSelectorView.Generator(
                        arg.order.Id,
                        arg.viewManager,
                        _ =>
                        {
                            // nothing
                            // Данная страница редактирования - дубликат.
                            // Поэтому закрывать её не нужно
                        },
                        arg.operationService));
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while processing a button click on the order editor screen: {ErrorMessage}", ex.Message);
        }
        finally
        {
            PluginContext.ViewSession.Close();
        }
    }

    private void OnNavigatingToPaymentScreen((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) arg)
    {
        var orderInfo = arg.order.Number.ToString();
        // The whole sequence is timed as one outer entry, and each step is also timed separately
        // inside it.
        ExecuteMethodWithStopwatch(orderInfo, nameof(OnNavigatingToPaymentScreen), "Navigating To Payment Screen", () =>
        {
            try
            {
                // Captured by the lambdas so that the confirmation result reaches the last step;
                // if the view is never shown, no payment item is added.
                var useYandexQuickPay = false;
                ExecuteMethodWithStopwatch(orderInfo, nameof(OnNavigatingToPaymentScreen), "ShowPaymentConfirmView", () =>
                {
                    useYandexQuickPay = PluginContext.YPayService.ShowPaymentConfirmView(arg.order, arg.operationService);
                });

                // The SailPlay steps run before the comment step and the OEM call, so discounts
                // are applied before the names are written.
                SailPlayNavigatingToPaymentScreenActions(arg.order, arg.operationService, arg.viewManager);

                AddCommentAboutGuestToPosition(arg.order, arg.operationService);

                ExecuteMethodWithStopwatch(orderInfo, nameof(OnNavigatingToPaymentScreen), "OEM actions", () =>
                {
                    _ = PluginContext.Kernel.Get<Oem.Core.Interfaces.ILoyaltyService>()
                        .NavigatingOnPaymentScreenAction(arg);
                });

                ExecuteMethodWithStopwatch(orderInfo, nameof(OnNavigatingToPaymentScreen), "YandexPay AddPaymentItem", () =>
                {
                    if (useYandexQuickPay)
                    {
                        PluginContext.YPayService.AddYPaymentItem(arg.order, arg.operationService, arg.viewManager);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not logged here; it escapes the outer timing wrapper, so no
                // completion entry is written for it.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while executing the transition to payment screen script: {ErrorMessage}", ex.Message);
            }
            finally
            {
                // Runs on success, on a logged error and on cancellation alike.
                PluginContext.ViewSession.Close();
            }
        });
    }

    private void SailPlayNavigatingToPaymentScreenActions(IOrder order, IOperationService operationService, IViewManager viewManager)
    {
        try
        {
            ExecuteMethodWithStopwatch(orderInfo: order.Number.ToString(), "SailPlayNavigatingToPaymentScreenActions sailplay", funcInfo: "SetSailPlayAttributes", () =>
            {
                try
                {
                    // Attributes are written before the amount and delivery checks, so zero-sum
                    // and delivery orders still receive them. A failure here is only logged.
                    _ = order
                        .GetCurrentVersion()
                        .SetSailPlayAttributes(
                            order
                                .GetCurrentVersion()
                                .GetOrderAttributes(),
                            operationService);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Add Sail Play attribute to order [{orderNum}|{orderId}] is failed: {ex.Message}", order.Number, order.Id, ex.Message);
                }
            });

            // For example, a fully discounted order with ResultSum 0 gets its attributes, but it
            // is not sent and gets no check-in, calculation or discount.
            if (order.ResultSum <= 0m)
                return;

            if (order is IDeliveryOrder)
                return;

            Log.Information("Proceed to the payment screen.");

            // Fire-and-forget: the event is pushed on a thread-pool thread and any exception from
            // OnNext is not observed here.
            _ = Task.Run(() => PluginContext.ReissClientService.SendOrder.OnNext(new RxOrderEvent(order.Id)));

            try
            {
                ExecuteMethodWithStopwatch(order.Number.ToString(), "SailPlayNavigatingToPaymentScreenActions sailplay", "SetCheckInStart", () =>
                {
                    try
                    {
                        // Starts a check-in only when the order's check-in data has a non-blank
                        // phone. Its own catch keeps a failure from stopping the next two steps.
                        if (!string.IsNullOrWhiteSpace(order.GetCheckinData()?.UserPhone))
                        {
                            PluginContext.UserClient.CheckinStart(order.GetCheckinData().UserPhone);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, ex.Message);
                    }
                });

                // If this step throws, the discount step is skipped. An OperationCanceledException
                // from these steps is caught by the general handler below and logged, so only one
                // raised outside this block reaches the outer rethrow.
                ExecuteMethodWithStopwatch(order.Number.ToString(), "SailPlayNavigatingToPaymentScreenActions sailplay", "GetCalc", () =>
                {
                    viewManager.ShowRetryCalcIfError(operationService, order);
                });

                ExecuteMethodWithStopwatch(order.Number.ToString(), "SailPlayNavigatingToPaymentScreenActions sailplay", "Add points and discount", () =>
                {
                    order.AddSailPlayDiscount(operationService);
                });
            }
            catch (InvalidOperationException ex)
            {
                Log.Information(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
        }
    }

    /// <summary>
    /// All work runs on a thread-pool task so the notification returns at once. Exceptions are
    /// logged inside the task and never reach the caller.
    /// </summary>
    private void OnScreenChanged(IScreen screen)
    {
        _ = Task.Run(() =>
        {
            try
            {
                if (screen is IOrderEditScreen orderEditScreen)
                {
                    // Every visit to the order editor publishes the order first, before any edit
                    // is attempted.
                    _reissService.SendOrder.OnNext(new RxOrderEvent { OrderId = orderEditScreen.Order.Id });

                    PluginContext.Operations.TryEditCurrentOrder(args =>
                    {
                        // A sent order only has its flag cleared on this visit: no clearing, no
                        // comment removal and no view.
                        if (args.order.IsSendedToSailPlay())
                        {
                            args.order.AsUnsendedToSailPlay(args.operationService);

                            return;
                        }

                        try
                        {
                            // If ClearOrder throws, the comment removal is skipped, but the flow
                            // still continues to the views below.
                            ClearOrder(args);
                            RemoveCommentAboutGuestToPosition(args.order, args.operationService);
                        }
                        catch (InvalidOperationException)
                        {
                            // nothing
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, ex.Message);
                        }

                        // Read from the screen's order object rather than args.order, which is the
                        // order handed to the edit callback.
                        var checkinData = orderEditScreen.Order.GetCheckinData();

                        // Without check-in data the action selector opens; with it, the guest info
                        // view opens instead.
                        if (checkinData == null)
                        {
                            PluginContext.ViewSession.ShowView(() =>
                                ActionSelectorView.Generator(
                                    orderEditScreen.Order.Id,
                                    args.viewManager,
                                    _ =>
                                    {
                                        // nothing
                                        // Данная страница редактирования - дубликат.
                                        // Поэтому закрывать её не нужно
                                    },
                                    args.operationService));

                            return;
                        }

                        if (!string.IsNullOrEmpty(checkinData.UserPhone))
                        {
                            // Warms the attribute cache in a nested task with its result
                            // discarded, so the view opens without waiting for it.
                            _ = Task.Run(() =>
                            {
                                Log.Information("Прогрев кэша атрибутов клиента запущен (открытие окна редактирования заказа)");

                                PluginContext.UserClient.GetUserAttributes(checkinData.UserPhone);
                            });
                        }

                        PluginContext.ViewSession.ShowView(() =>
                            OrderGuestInfoView.Generator(
                                orderEditScreen.Order.Id,
                                args.viewManager,
                                _ =>
                                {
                                    // nothing
                                    // Данная страница редактирования - дубликат.
                                    // Поэтому закрывать её не нужно
                                },
                                args.operationService));
                    });
                }
                else if (screen is IUnknownScreen)
                {
                    // On an unknown screen, a personal session is opened for the current user with
                    // the plugin's credentials, but only if none is open.
                    var currentUser = PluginContext.Operations.GetCurrentUser();
                    if (!currentUser.IsSessionOpen)
                    {
                        PluginContext.Operations.OpenPersonalSession(
                            PluginContext.Credentials,
                            null,
                            currentUser);
                    }
                }
                else
                {
                    // Any other screen closes the current plugin window. The close is marshalled
                    // to the window's dispatcher because this code runs on a thread-pool thread,
                    // and WPF windows must be closed on their own thread.
                    var currentWindow = PluginContext.ViewSession.CurrentView;
                    currentWindow?.Dispatcher.Invoke(currentWindow.Close);
                }
            }
            catch (NotSupportedException ex)
            {
                Log.Information(ex, "An error occurred while trying to change order on the order edit screen: {ErrorMessage}", ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while going to the order screen: {ErrorMessage}", ex.Message);
            }
        });
    }

    /// <summary>
    /// Same clearing as the button path, but with no catches; the caller handles any failures.
    /// </summary>
    private void ClearOrder((IOrder order, IOperationService operationService, IViewManager viewManager) arg)
    {
        _ = arg.operationService
            .CreateEditSession()
            .ClearSailPlayPrefers(arg.order)
            .SubmitChanges(arg.operationService);
    }

    /// <summary>
    /// Appends the checked-in guest's first name to the comment of every cooking item that has no
    /// comment.
    /// </summary>
    private void AddCommentAboutGuestToPosition(IOrder order, IOperationService operationService)
    {
        var orderInfo = order.Number.ToString();
        ExecuteMethodWithStopwatch(orderInfo, nameof(AddCommentAboutGuestToPosition), "Add Comment About Guest To Position", () =>
        {
            try
            {
                // If Tables is null, the comparison gives null rather than true, so the order is
                // not skipped.
                if (order.Tables?.Any(x => !x.RestaurantSection.OrderItemCommentsEnabled) == true)
                {
                    // залы быстрого питания в комментарии не нуждаются
                    Log.Information("The comment was not added because OrderItemCommentsEnabled is false for RestaurantSection, order [{OrderNum}]", order.Number);

                    return;
                }

                var userPhone = order.GetCheckinData()?.UserPhone;
                if (string.IsNullOrWhiteSpace(userPhone))
                {
                    // анонимы в комментарии не нуждаются
                    return;
                }

                // Falls back to a SailPlay lookup by phone when the check-in data has no first
                // name. If that also yields nothing, no comment is written.
                var consumerFirstName = order.GetCheckinData()?.FirstName;
                if (string.IsNullOrWhiteSpace(consumerFirstName))
                {
                    consumerFirstName = PluginContext.UserClient
                        .GetUserInfo(Clients.SailPlay.Params.UserIdParam.Phone.AsIs(userPhone))
                        .Data?.FirstName;

                    if (string.IsNullOrWhiteSpace(consumerFirstName))
                    {
                        return;
                    }
                }

                // Deferred query whose source is the Items of the order passed in. It is
                // enumerated in the loop below, after the variable has been reassigned to the
                // reloaded order.
                var positions = order
                    .Items
                    .OfType<IOrderCookingItem>()
                    .Where(item => string.IsNullOrEmpty(item.Comment?.Comment));

                var editSession = operationService.CreateEditSession();

                // очередная жертва EntityAlreadyInUse пришлось вынести проверку отдельно
                order = operationService.GetOrderById(order.Id);

                foreach (var position in positions)
                {
                    // Only items with an empty comment are selected, so comment is empty here and
                    // newComment ends up as just the trimmed first name.
                    var comment = position.Comment?.Comment ?? string.Empty;

                    if (!comment.Contains(consumerFirstName))
                    {
                        var newComment = $"{comment} {consumerFirstName}".Trim();
                        editSession.ChangeOrderItemComment(newComment, order, position);
                    }
                }

                // Only logged; the submit below is still attempted even when there are no changes.
                if (!editSession.HasChanges)
                {
                    Log.Information("The comment was not added because it had already been added earlier, order [{OrderNum}]", order.Number);
                }

                // Polly retries up to 5 times after the first attempt, so there are at most 6
                // submits, waiting Seconds(1) between them. The {0} placeholder receives the wait
                // duration, not the attempt number.
                Policy
                    .Handle<EntityAlreadyInUseException>()
                    .WaitAndRetry(
                        retryCount: 5,
                        sleepDurationProvider: _ => Seconds(1),
                        onRetry: (exception, span) =>
                        {
                            Log.Warning(exception, "[{0}/5] Add comment about guest to position is failed", span);
                        })
                    .Execute(() =>
                    {
                        _ = editSession.SubmitChanges(operationService);
                    });
            }
            catch (ConstraintViolationException)
            {
                // Raised when the session rejects the comment change; it is logged at Information
                // level and the method returns.
                Log.Information("Can not change comment for printing position");
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        });
    }

    /// <summary>
    /// Deletes cooking-item comments that exactly match the checked-in guest's first name, the form
    /// that AddCommentAboutGuestToPosition writes.
    /// </summary>
    private void RemoveCommentAboutGuestToPosition(IOrder order, IOperationService operationService)
    {
        var orderInfo = order.Number.ToString();
        ExecuteMethodWithStopwatch(orderInfo, nameof(RemoveCommentAboutGuestToPosition), "Remove Comment About Guest To Position", () =>
        {
            try
            {
                // Items come from the order passed in, but the filter lambda below reads order
                // after it has been reassigned, so the first name comes from the reloaded order.
                var positions = order
                    .Items
                    .OfType<IOrderCookingItem>();

                var editSession = operationService.CreateEditSession();

                // очередная жертва EntityAlreadyInUse пришлось вынести проверку отдельно
                order = operationService.GetOrderById(order.Id);

                // Skips deleted comments. A comment in which the name was combined with other text
                // does not match and is kept.
                foreach (var position in positions
                    .Where(q => !string.IsNullOrEmpty(q.Comment?.Comment) && !q.Comment.Deleted && q.Comment.Comment == order.GetCheckinData()?.FirstName))
                {
                    // New items use DeleteOrderItemComment; every other status goes through the
                    // printed-comment variant.
                    if (position.Status == OrderItemStatus.New)
                    {
                        editSession.DeleteOrderItemComment(order, position);
                    }
                    else
                    {
                        editSession.DeletePrintedOrderItemComment(order, position);
                    }
                }

                if (!editSession.HasChanges)
                {
                    Log.Information("The comment was not added because it had already been added earlier, order [{OrderNum}]", order.Number);
                }

                // Same retry policy as in the add path: at most 6 submit attempts, waiting
                // Seconds(1) between them.
                Policy
                    .Handle<EntityAlreadyInUseException>()
                    .WaitAndRetry(
                        retryCount: 5,
                        sleepDurationProvider: _ => Seconds(1),
                        onRetry: (exception, span) =>
                        {
                            Log.Warning(exception, "[{0}/5] Add comment about guest to position is failed", span);
                        })
                    .Execute(() =>
                    {
                        _ = editSession.SubmitChanges(operationService);
                    });
            }
            catch (ConstraintViolationException)
            {
                // A failure here leaves the remaining comments unchanged, since all deletions are
                // submitted together in one edit session.
                Log.Information("Can not change comment for printing position");
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        });
    }
}
