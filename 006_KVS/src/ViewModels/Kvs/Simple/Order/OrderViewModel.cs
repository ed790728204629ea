/*
 * Represents one order block for a ReactiveUI-bound view, and most of its properties raise change
 * notifications so that bound controls refresh. ManualUpdate copies an IOrderInfo into the
 * properties, pads and feeds the modifier view models, and sets Update to the current time when
 * any compared value has changed. A shared ITimerService drives Timer on each tick, counting from
 * DateForTimer or DateShow as CloseDateTimePriority selects. The service is subscribed through a
 * weakly held handler so it does not keep this view model alive. Action sends a bump command for
 * the current order Id through the agent unless IsDone is set.
 */
using System;
using Avalonia.Controls.Shapes;
using FrontLightning.Common.Enums;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.Services.Interfaces;
using KVS.Models;
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using KVS.ViewModels.Interfaces.Kvs.Factories;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using ReactiveUI;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.ViewModels.Kvs.Simple.Order
{
    public class OrderViewModel : ReactiveObject, IOrderViewModel, Interfaces.KvsLego.Simple.Order.IOrderViewModel
    {
        /// <summary>
        /// Id заказа
        /// </summary>
        /// <remarks>
        /// Во View не используется
        /// </remarks>
        public Guid Id { get; set; }

        /// <summary>
        /// Fields set through RaiseAndSetIfChanged raise PropertyChanged only when the value really
        /// differs. This lets ManualUpdate write every property on each call without notifying
        /// bindings for values that stayed the same.
        /// </summary>
        private bool selected;

        /// <summary>
        /// Выделить заказ
        /// </summary>
        public bool Selected
        {
            set { this.RaiseAndSetIfChanged(ref selected, value); }
            get { return selected; }
        }

        /// <summary>
        /// String backing fields start empty rather than null, so a new block shows blank text and
        /// compares unequal to any non-empty incoming value in ManualUpdate.
        /// </summary>
        private string orderType = string.Empty;

        /// <summary>
        /// Тип заказа
        /// </summary>
        public string OrderType
        {
            set { this.RaiseAndSetIfChanged(ref orderType, value); }
            get { return orderType; }
        }

        private string imageType = string.Empty;

        /// <summary>
        /// Иконка типа заказа
        /// </summary>
        public string ImageType
        {
            set { this.RaiseAndSetIfChanged(ref imageType, value); }
            get { return imageType; }
        }

        private string footerImageType = string.Empty;

        /// <summary>
        /// Иконка типа заказа справа внизу
        /// </summary>
        public string FooterImageType
        {
            set { this.RaiseAndSetIfChanged(ref footerImageType, value); }
            get { return footerImageType; }
        }

        private string number = string.Empty;

        /// <summary>
        /// Номер заказа
        /// </summary>
        public string Number
        {
            set { this.RaiseAndSetIfChanged(ref number, value); }
            get { return number; }
        }

        private string status = string.Empty;

        /// <summary>
        /// Статус заказа
        /// </summary>
        public string Status
        {
            set { this.RaiseAndSetIfChanged(ref status, value); }
            get { return status; }
        }

        /// <summary>
        /// Only the tick handler writes this, once per tick, from the selected timer date.
        /// </summary>
        private int timer;

        /// <summary>
        /// Значение таймера в секундах
        /// </summary>
        public int Timer
        {
            set { this.RaiseAndSetIfChanged(ref timer, value); }
            get { return timer; }
        }

        /// <summary>
        /// Starts at construction time. Until SetTimerInfo replaces it, a tick with
        /// CloseDateTimePriority false counts seconds since this view model was created.
        /// </summary>
        private DateTime? dateShow = DateTime.Now;

        /// <summary>
        /// Время для таймера
        /// </summary>
        public DateTime? DateShow
        {
            set { this.RaiseAndSetIfChanged(ref dateShow, value); }
            get { return dateShow; }
        }

        /// <summary>
        /// Null until SetTimerInfo copies it in. It is read only when CloseDateTimePriority is
        /// true.
        /// </summary>
        private DateTime? dateForTimer;

        /// <summary>
        /// Специальное время для таймера (при необходимости)
        /// </summary>
        public DateTime? DateForTimer
        {
            set { this.RaiseAndSetIfChanged(ref dateForTimer, value); }
            get { return dateForTimer; }
        }

        private int yellowOverdueTimer;

        /// <summary>
        /// Время в секундах при <c>CloseDateTimePriority = false;</c>
        /// Время в минутах при <c>CloseDateTimePriority = true;</c>
        /// </summary>
        public int YellowOverdueTimer
        {
            set { this.RaiseAndSetIfChanged(ref yellowOverdueTimer, value); }
            get { return yellowOverdueTimer; }
        }

        private int redOverdueTimer;

        /// <summary>
        /// Время в секундах при <c>CloseDateTimePriority = false;</c>
        /// Время в минутах при <c>CloseDateTimePriority = true;</c>
        /// </summary>
        public int RedOverdueTimer
        {
            set { this.RaiseAndSetIfChanged(ref redOverdueTimer, value); }
            get { return redOverdueTimer; }
        }

        private int currentPart;

        /// <summary>
        /// Текущий лист порционного приготовления
        /// </summary>
        public int CurrentPart
        {
            set { this.RaiseAndSetIfChanged(ref currentPart, value); }
            get { return currentPart; }
        }

        private int numberOfParts;

        /// <summary>
        /// Количество листов порционного приготовления
        /// </summary>
        public int NumberOfParts
        {
            set { this.RaiseAndSetIfChanged(ref numberOfParts, value); }
            get { return numberOfParts; }
        }

        /// <summary>
        /// ManualUpdate grows this array up to the window's row count but never removes entries
        /// from it.
        /// </summary>
        private IModificatorViewModel[] modificators;

        /// <summary>
        /// Количество выводимых модификаторов
        /// </summary>
        public IModificatorViewModel[] Modifiers
        {
            set { this.RaiseAndSetIfChanged(ref modificators, value); }
            get { return modificators; }
        }

        private bool isVisible;

        /// <summary>
        /// Видимость блока заказа
        /// </summary>
        public bool IsVisible 
        {
            set { this.RaiseAndSetIfChanged(ref isVisible, value); }
            get { return isVisible; }
        }

        private bool isDeleted;

        /// <summary>
        /// Признак удаления заказа
        /// </summary>
        public bool IsDeleted 
        {
            set { this.RaiseAndSetIfChanged(ref isDeleted, value); }
            get { return isDeleted; }
        }
        
        /// <summary>
        /// Строка из поля Модификаторы (отсуствует в интерфейсе FIREv2) 
        /// </summary>
        public string Line { get; set; } = string.Empty;

        /// <summary>
        /// Визуальный признак источника заказа
        /// </summary>
        public string From { get; set; } = string.Empty;

        /// <summary>
        /// Номер заказа
        /// </summary>
        public string CashNumber { get; set; } = string.Empty;

        /// <summary>
        /// Цвет фона блока From
        /// </summary>
        public string FromBackgroundColor { get; set; } = string.Empty;
        
        private bool showOnlyPictureFrom;

        /// <summary>
        /// Показывать только картинку From
        /// </summary>
        public bool ShowOnlyPictureFrom 
        {
            set { this.RaiseAndSetIfChanged(ref showOnlyPictureFrom, value); }
            get { return showOnlyPictureFrom; }
        }

        /// <summary>
        /// Starts at construction time. ManualUpdate moves it to DateTime.Now only on calls where
        /// forceUpdate ends true, so repeated identical info leaves it unchanged.
        /// </summary>
        private DateTime update = DateTime.Now;

        /// <summary>
        /// Используется для обновлений только изменённых заказов
        /// </summary>
        public DateTime Update
        {
            set { this.RaiseAndSetIfChanged(ref update, value); }
            get { return update; }
        }

        /// <summary>
        /// Цвет типа заказа
        /// </summary>
        public string OrderTypeColor { get; set; } = string.Empty;
        
        /// <summary>
        /// Цвет фона типа заказа
        /// </summary>
        public string OrderTypeBackgroundColor { get; set; } = string.Empty;
        
        private int expiredOrderTime;
        
        /// <summary>
        /// Время в секундах, через которое заказ перестает отображаться 
        /// </summary>
        public int ExpiredOrderTime
        {
            set { this.RaiseAndSetIfChanged(ref expiredOrderTime, value); }
            get { return expiredOrderTime; }
        }
        
        /// <summary>
        /// Has no initializer, so unlike the other string backing fields it starts as null.
        /// </summary>
        private string modifiersBackground;
        
        /// <summary>
        /// Цвет области модификаторов
        /// </summary>
        public string ModifiersBackground
        {
            set { this.RaiseAndSetIfChanged(ref modifiersBackground, value); }
            get { return modifiersBackground; }
        }

        /// <summary>
        /// Команда input-а для действия
        /// </summary>
        public IdOperations Command { get; set; } = IdOperations.Bump;

        /// <summary>
        /// Тип команды
        /// </summary>
        public InputType ActionType { get; set; } = InputType.Bump;

        /// <summary>
        /// Takes part in ManualUpdate's change comparison, so a different parking start moves
        /// Update.
        /// </summary>
        private DateTime? parkingTime;
        
        /// <summary>
        /// Время начала парковки
        /// </summary>
        public DateTime? ParkingTime
        {
            set { this.RaiseAndSetIfChanged(ref parkingTime, value); }
            get { return parkingTime; }
        }
        
        private bool multiOrderToRight;
        
        /// <summary>
        /// Приготовление мультизаказа продолжается снизу справа
        /// </summary>
        public bool MultiOrderToRight
        {
            set { this.RaiseAndSetIfChanged(ref multiOrderToRight, value); }
            get { return multiOrderToRight; }
        }
        
        private bool multiOrderToLeft;
        
        /// <summary>
        /// Приготовление мультизаказа началось снизу слева
        /// </summary>
        public bool MultiOrderToLeft
        {
            set { this.RaiseAndSetIfChanged(ref multiOrderToLeft, value); }
            get { return multiOrderToLeft; }
        }
        
        private bool isFull;
        
        /// <summary>
        /// Готовится мультизаказ
        /// </summary>
        public bool IsFull
        {
            set { this.RaiseAndSetIfChanged(ref isFull, value); }
            get { return isFull; }
        }
        
        private bool isDone;
        
        /// <summary>
        /// Приготовление мультизаказа завершено
        /// </summary>
        public bool IsDone
        {
            set { this.RaiseAndSetIfChanged(ref isDone, value); }
            get { return isDone; }
        }
        
        /// <summary>
        /// Chooses the timer source for both SetTimerInfo and the tick handler: true reads
        /// DateForTimer, false reads DateShow.
        /// </summary>
        private bool closeDateTimePriority;
        
        /// <summary>
        /// Переключение для визуального отображения таймера
        /// </summary>
        public bool CloseDateTimePriority
        {
            set { this.RaiseAndSetIfChanged(ref closeDateTimePriority, value); }
            get { return closeDateTimePriority; }
        }
        
        private bool timerShown;
        
        /// <summary>
        /// Written only by SetTimerInfo. It is true when the date selected by CloseDateTimePriority
        /// is present.
        /// </summary>
        public bool TimerShown
        {
            set { this.RaiseAndSetIfChanged(ref timerShown, value); }
            get { return timerShown; }
        }

        /// <summary>
        /// Receives the bump commands built in Action.
        /// </summary>
        private readonly IAgentModel agent;

        /// <summary>
        /// Supplies new modifier view models when ManualUpdate pads Modifiers up to the window's
        /// row count.
        /// </summary>
        private readonly IModificatorFactory modificatorFactory;

        /// <summary>
        /// Был ли сделан bump вручную
        /// </summary>
        private bool bumped = false;

        private ITimerService timerService;

        /// <summary>
        /// Static, and every constructor overwrites it, so all instances log through the logger
        /// passed to the most recently constructed one.
        /// </summary>
        protected static Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog Logger { get; private set; }
        /// <summary>
        /// Backing fields for IsLeftArrowMFY and IsRightArrowMFY respectively.
        /// </summary>
        private bool isLeftQueue;
        private bool isRightQueue;

        public bool IsLeftArrowMFY
        {
            set { this.RaiseAndSetIfChanged(ref isLeftQueue, value); }
            get { return isLeftQueue; }
        }

        public bool IsRightArrowMFY
        {
            set { this.RaiseAndSetIfChanged(ref isRightQueue, value); }
            get { return isRightQueue; }
        }

        /// <summary>
        /// These four flags are plain auto-properties, like Line, From, CashNumber, the colour
        /// strings, Command and ActionType. ManualUpdate writes them, but they raise no
        /// PropertyChanged of their own.
        /// </summary>
        public bool ContinueToRight { get; set; }
        public bool IsFirstBlockInOrder { get; set; }
        public bool IsLastBlockInOrder { get; set; }
        public bool IsCenterBlockInOrder { get; set; }

        /// <summary>
        /// Subscribes to the shared timer through a weak wrapper rather than the instance method.
        /// As a result the service's delegate list holds no strong reference to this view model.
        /// </summary>
        public OrderViewModel(IAgentModel agent, ITimerService timerService, IModificatorFactory modificatorFactory, Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger)
        {
            Logger = logger;
            
            this.agent = agent;
            this.modificatorFactory = modificatorFactory;
            this.timerService = timerService;
            this.timerService.TickHandler += CreateWeakTickHandler(this.timerService, new WeakReference<OrderViewModel>(this));
        }

        /// <summary>
        /// Static so the lambda captures only the service and the weak reference, never this.
        /// handler is first declared as null so the lambda can refer to its own delegate. While the
        /// view model is alive, each tick is forwarded to TimerServiceOnTickHandler. On the first
        /// tick after it has been collected, the handler removes itself from the service.
        /// </summary>
        private static EventHandler CreateWeakTickHandler(ITimerService service, WeakReference<OrderViewModel> target)
        {
            EventHandler handler = null;
            handler = (sender, e) =>
            {
                if (target.TryGetTarget(out var vm))
                    vm.TimerServiceOnTickHandler(sender, e);
                else
                    service.TickHandler -= handler;
            };
            return handler;
        }

         /// <summary>
         /// The tick handler holds this view model only weakly and detaches itself once the view
         /// model has been collected.
         /// </summary>
         ~OrderViewModel()
        {
             if (timerService != null)
                 this.timerService.TickHandler -= TimerServiceOnTickHandler;
        }

        /// <summary>
        /// Обновление данных OrderViewModel
        /// </summary>
        public void ManualUpdate(IWindowInfo window, IInfo info)
        {
            // The as cast yields null for info of any other type, and for null itself; both take
            // the else branch and hide the block.
            IOrderInfo oi = info as IOrderInfo;
            if (oi != null)
            {
                // An empty order only hides the block. Every other property keeps its previous
                // value, and Update is not touched.
                if (oi.IsEmpty)
                {
                    IsVisible = false;
                    return;
                }

                Logger?.Info($"Start specific update for order {Number} new order {oi.Number}");
                
                // Assigned before and outside the change comparison, so a change in this value
                // alone does not set forceUpdate.
                ExpiredOrderTime = oi.ExpiredOrderTime;

                // если order.Id изменился, то bumped должен быть сброшен
                if (Id != oi.Id)
                    bumped = false;

                // определение необходимости обновления заказа
                bool forceUpdate = Selected != oi.Selected
                                   || OrderType != oi.OrderType
                                   || ImageType != oi.ImageType
                                   || FooterImageType != oi.FooterImageType
                                   || Number != oi.Number
                                   || Status != oi.Status
                                   || CurrentPart != oi.CurrentPart
                                   || NumberOfParts != oi.NumberOfParts
                                   || Id != oi.Id
                                   || IsDeleted != oi.IsDeleted
                                   || CashNumber != oi.CashNumber
                                   || From != oi.From
                                   || FromBackgroundColor != oi.FromBackgroundColor
                                   || ShowOnlyPictureFrom != oi.ShowOnlyPictureFrom
                                   || Line != oi.Line
                                   || OrderTypeColor != oi.OrderTypeColor
                                   || OrderTypeBackgroundColor != oi.OrderTypeBackgroundColor
                                   || ModifiersBackground != oi.ModifiersBackground
                                   || ParkingTime != oi.ParkingTime
                                   || MultiOrderToLeft != oi.MultiOrderToLeft
                                   || MultiOrderToRight != oi.MultiOrderToRight
                                   || IsFull != oi.IsFull
                                   || IsDone != oi.IsDone
                                   || DateForTimer != oi.DateForTimer
                                   || CloseDateTimePriority != oi.CloseDateTimePriority
                                   || ContinueToRight != oi.ContinueToRight
                                   || IsLastBlockInOrder != oi.IsLastBlockInOrder
                                   || IsFirstBlockInOrder != oi.IsFirstBlockInOrder
                                   || IsCenterBlockInOrder != oi.IsCenterBlockInOrder
                                   || IsLeftArrowMFY != oi.IsLeftArrowMFY
                                   || IsRightArrowMFY != oi.IsRightArrowMFY
                    ;
                // The comparison above has to run before these assignments, because once a
                // property holds the new value it would compare equal. YellowOverdueTimer,
                // RedOverdueTimer and DateShown are copied without taking part in it, so a change
                // in them alone leaves Update as it was.
                IsCenterBlockInOrder = oi.IsCenterBlockInOrder;
                IsLastBlockInOrder = oi.IsLastBlockInOrder;
                IsFirstBlockInOrder = oi.IsFirstBlockInOrder;
                ContinueToRight = oi.ContinueToRight;
                IsDone = oi.IsDone;
                IsFull = oi.IsFull;
                MultiOrderToLeft = oi.MultiOrderToLeft;
                MultiOrderToRight = oi.MultiOrderToRight;
                IsDeleted = oi.IsDeleted;
                Selected = oi.Selected;
                OrderType = oi.OrderType;
                ImageType = oi.ImageType;
                FooterImageType = oi.FooterImageType;
                Number = oi.Number;
                Status = oi.Status;
                CurrentPart = oi.CurrentPart;
                NumberOfParts = oi.NumberOfParts;
                Id = oi.Id;
                CashNumber = oi.CashNumber;
                From = oi.From;
                FromBackgroundColor = oi.FromBackgroundColor;
                ShowOnlyPictureFrom = oi.ShowOnlyPictureFrom;
                Line = oi.Line;
                OrderTypeColor = oi.OrderTypeColor;
                OrderTypeBackgroundColor = oi.OrderTypeBackgroundColor;
                // Must be assigned before the SetTimerInfo call below, which reads it to compute
                // TimerShown.
                CloseDateTimePriority = oi.CloseDateTimePriority;
                YellowOverdueTimer = oi.YellowOverdueTimer;
                RedOverdueTimer = oi.RedOverdueTimer;
                ModifiersBackground = oi.ModifiersBackground;
                ParkingTime = oi.ParkingTime;
                IsRightArrowMFY = oi.IsRightArrowMFY;
                IsLeftArrowMFY = oi.IsLeftArrowMFY;
                SetTimerInfo(oi);
                // The window's row count decides how many modifier slots this block holds.
                int modCounts = window.RowsCount;

                // добавление недостающих модификаторов
                if (Modifiers == null || Modifiers.Length < modCounts)
                {
                    // Keeps the existing modifiers in order and appends factory-made ones.
                    // Example: RowsCount 6 with 4 existing modifiers adds 2 and forces an update,
                    // while Modifiers null gets all 6 from the factory. A RowsCount of 0 with
                    // Modifiers null leaves an empty array.
                    var mods = new System.Collections.Generic.List<IModificatorViewModel>();
                    if (Modifiers != null)
                        mods.AddRange(Modifiers);

                    var count = modCounts - mods.Count;
                    for (int i = 0; i < count; i++)
                        mods.Add(modificatorFactory.Create());

                    Modifiers = mods.ToArray();

                    forceUpdate = true;
                }

                // рассылка информации по модификаторам
                int index = 0;
                // Each slot gets the info at its own index, or null once the slots outnumber
                // ModifiersInfo. With 6 slots and 4 infos, slots 4 and 5 receive null.
                foreach (IModificatorViewModel modificator in Modifiers)
                {
                    modificator.ManualUpdate(index < oi.ModifiersInfo.Length ? oi.ModifiersInfo[index] : null);
                    index++;
                }

                // установка видимости, если это не сделано заранее
                if (!forceUpdate)
                    forceUpdate = !IsVisible;

                // A block that was hidden counts as changed through the !IsVisible check just
                // above. So showing it again moves Update even when its data is the same.
                IsVisible = true;

                // обновление времени последнего обновления
                if (IsVisible && forceUpdate)
                    Update = DateTime.Now;

                // при принудительном обновлении дополнительное обновление не требуется
                if (bumped && forceUpdate)
                {
                    // Clears the manual-bump flag once a changed update arrives. The return only
                    // ends the method, which has no further steps after this branch.
                    bumped = false;
                    return;
                }
            }
            else
            {
                // Info of the wrong type is logged as a warning, and the block is hidden with its
                // old values left in place.
                Logger?.Warn($"Specific update Info is not IOrderInfo. Order number: {Number}");
                IsVisible = false;
            }
        }

        /// <summary>
        /// Проставление справочной информации в заказ
        /// </summary>
        /// <param name="oi">Заказ</param>
        private void SetTimerInfo(IOrderInfo oi)
        {
            Logger?.Info($"Start SetTimerInfo for order {Number}");
            DateForTimer = oi.DateForTimer;
            DateShow = oi.DateShown;
            // Example: with CloseDateTimePriority true and DateForTimer null, this gives false
            // even if DateShown is set. With it false, only DateShow decides.
            TimerShown = (CloseDateTimePriority && DateForTimer != null) || (!CloseDateTimePriority && DateShow != null);
        }
        
        private void TimerServiceOnTickHandler(object sender, EventArgs e)
        {
            // Picks the same source that SetTimerInfo tested when it set TimerShown.
            var dateShow = CloseDateTimePriority ? DateForTimer : DateShow; 
            
            // Timer is the whole seconds elapsed, rounded down: a date 90.7 s ago gives 90, and a
            // date 2.3 s in the future gives -3. Without a date, Timer resets to 0.
            if (dateShow.HasValue)
                Timer = (int)Math.Floor((DateTime.Now - dateShow.Value).TotalSeconds);
            else
                Timer = 0;
        }
        
        public void Action()
        {
            // A finished multi-order ignores the input, so nothing is sent to the agent.
            if (IsDone) return;

            // отправка команды bump заказа
            Logger?.Info($"Get bump input for order {Id} order number {Number}");

            // Type is always Bump, whatever ActionType holds. Id carries Command, which defaults
            // to IdOperations.Bump, and OrderId identifies this order to the agent.
            IBumpInfo input = new BumpInfo();
            input.Id = Command;
            input.Type = InputType.Bump;
            input.OrderId = Id;
            agent.SendAction(input);
        }
    }
}
