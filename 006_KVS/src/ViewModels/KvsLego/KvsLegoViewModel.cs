using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Avalonia.Input;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.Models.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Orders;
using ReactiveUI;

namespace KVS.ViewModels.KvsLego;

/// <summary>
/// View модель основой страницы
/// </summary>
public class KvsLegoViewModel: ReactiveObject, IKvsLegoViewModel
{
	#region Properties
	
	/// <summary>
	/// True - идет предзагрузка страницы
	/// </summary>
	public bool IsPreLoading
	{
		get => isPreLoading;
		set => this.RaiseAndSetIfChanged(ref isPreLoading, value); 
	}

    public DateTime Updated
    {
        get => updated;
        set => this.RaiseAndSetIfChanged(ref updated, value);
    }

    public IKvsLegoPluginStatusViewModel PluginStatus
    {
        get => pluginStatus;
        set => this.RaiseAndSetIfChanged(ref pluginStatus, value);
    }

    /// <summary>
	/// View модель первой зоны
	/// </summary>
	public IOrdersViewModel ZoneOrders
	{
		get => zoneOrders;
		set => this.RaiseAndSetIfChanged(ref zoneOrders, value);
    }
	
	/// <summary>
	/// View модель второй зоны
	/// </summary>
	public IZoneCLegoViewModel ZoneC
	{
		get => zoneC;
		set => this.RaiseAndSetIfChanged(ref zoneC, value);
	}
	
	/// <summary>
	/// View модель третьей зоны
	/// </summary>
	public IZoneDLegoViewModel ZoneD
	{
		get => zoneD;
		set => this.RaiseAndSetIfChanged(ref zoneD, value);
	}
	
	/// <summary>
	/// True - если нужно показать окно сообщений - пользовательский ввод (манипулятор, тач)
	/// False - если окошко необходимо скрыть
	/// </summary>
	public bool IsVisibleZoneD
	{
		get => isVisibleZoneD;
		set => this.RaiseAndSetIfChanged(ref isVisibleZoneD, value);
	}
	

	/// <summary>
	/// View модель, которая определяет стиль
	/// </summary>
	public IKvsLegoStyleViewModel KvsLegoStyleViewModel
	{
		get => kvsLegoStyleViewModel;
		set => this.RaiseAndSetIfChanged(ref kvsLegoStyleViewModel, value);
	}

	/// <summary>
	/// Заголовок окна
	/// </summary>
	public string ProgramTitle
	{
		get => programTitle;
		set => this.RaiseAndSetIfChanged(ref programTitle, value);
	}
	
	/// <summary>
	/// Сообщение об ошибке
	/// </summary>
	public string ExceptionMessage
	{
		get => exceptionMessage;
		set => this.RaiseAndSetIfChanged(ref exceptionMessage, value);
	}
	
	/// <summary>
	/// Ошибка
	/// True - если нужно показать сообщение об ошибке
	/// False - если нужно закрыть сообщение об ошибке
	/// </summary>
	public bool HasError
	{
		get => hasError;
		set => this.RaiseAndSetIfChanged(ref hasError, value);
	}
	
	/// <summary>
	/// Иконка ошибке
	/// </summary>
	public IImageInfo ExceptionIcon
	{
		get => exceptionIcon;
		set => this.RaiseAndSetIfChanged(ref exceptionIcon, value);
	}
	
	/// <summary>
	/// Сообщение с количеством повторных ошибок 
	/// </summary>
	public string TryCountMessage
	{
		get => tryCountMessage;
		set => this.RaiseAndSetIfChanged(ref tryCountMessage, value);
	}

	/// <summary>
	/// Установить счетчик ошибок.
	/// </summary>
	public int TryCount
	{
		get => tryCount;
		set => this.RaiseAndSetIfChanged(ref tryCount, value);
	}

	/// <summary>
	/// Видимость сообщения о  повторных ошибках загрузки заказов
	/// </summary>
	public bool TryCountMessageVisible
	{
		get => tryCountMessageVisible;
		set => this.RaiseAndSetIfChanged(ref tryCountMessageVisible, value);
	}

	/// <summary>
	/// Видимость панели KVS lego Mini-orb
	/// </summary>
	public bool IsMiniOrbScreenVisible
	{
		get => isMiniOrbScreenVisible;
		set => this.RaiseAndSetIfChanged(ref isMiniOrbScreenVisible, value);
	}

	/// <summary>
	/// Признак необходимости проигрывания оповощения KVS lego.
	/// </summary>
	public bool IsNeedPlaySound
    {
		get => isNeedPlaySound;
        set => this.RaiseAndSetIfChanged(ref isNeedPlaySound, value);
    }

	/// <summary>
	/// Количество ошибок, отображаемых в строке (шапке)
	/// </summary>
	public int ErrorSpan
    {
		get => errorSpan;
        set => this.RaiseAndSetIfChanged(ref errorSpan, value);
    }
	
	#endregion

	#region Fileds

	private readonly IAgentModel currentAgent;

	private bool isPreLoading = true;

	private DateTime updated;

	private IKvsLegoPluginStatusViewModel pluginStatus;

	private IOrdersViewModel zoneOrders;
	
	private IZoneCLegoViewModel zoneC;
	
	private IZoneDLegoViewModel zoneD;

	private bool isVisibleZoneD;
	
	private IKvsLegoStyleViewModel kvsLegoStyleViewModel;

    private string programTitle;

    private string exceptionMessage;

    private bool hasError;

    private IImageInfo exceptionIcon;

    private string tryCountMessage;

    private int tryCount;

    private bool tryCountMessageVisible;

    private bool isMiniOrbScreenVisible;

    private bool isNeedPlaySound;

    private int errorSpan = 1;

    private int oldColumns;

    private int oldRows;

    /// <summary>
    /// True - ошибка показывается с таймером
    /// </summary>
    private bool showingErrorWithTimer;

    /// <summary>
    /// Сообщение для ошибки с таймером
    /// </summary>
    private string exceptionMessageWithTimer;

    /// <summary>
    /// Показывается ошибка с просроченными заказами
    /// </summary>
    private bool showingOldOrdersError;
    /// <summary>
    /// Таймер
    /// </summary>
    private Timer errorTimer;

    /// <summary>
    /// id таймера, который в данный момент применяется
    /// </summary>
    private System.Guid? timerId;
    #endregion

    #region Property

    protected static Brarovo.Front.Api.Lightning.Domain.Interfaces.IErrorParser ErrorParser { get; private set; }
    
    protected static Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog Logger { get; private set; }

    /// <summary>
    /// True - ошибка показывается с таймером
    /// </summary>
    public bool ShowingErrorWithTimer
    {
        get => showingErrorWithTimer;
        set => this.RaiseAndSetIfChanged(ref showingErrorWithTimer, value);
    }

    /// <summary>
    /// Сообщение для ошибки с таймером
    /// </summary>
    public string ExceptionMessageWithTimer
    {
        get => exceptionMessageWithTimer;
        set => this.RaiseAndSetIfChanged(ref exceptionMessageWithTimer, value);
    }

    /// <summary>
    /// Показывается ошибка с просроченными заказами
    /// </summary>
    public bool ShowingOldOrdersError
    {
        get => showingOldOrdersError;
        set => this.RaiseAndSetIfChanged(ref showingOldOrdersError, value);
    }

    #endregion

    #region Methods

    /// <summary>
	/// Конструктов
	/// </summary>
	/// <param name="agent"></param>
	/// <param name="zoneOrders"></param>
	/// <param name="zoneC"></param>
	/// <param name="zoneD"></param>
	/// <param name="kvsLegoStyleViewModel"></param>
	public KvsLegoViewModel(
		IAgentModel agent,
		IOrdersViewModel zoneOrders,
		IZoneCLegoViewModel zoneC,
		IZoneDLegoViewModel zoneD,
		IKvsLegoStyleViewModel kvsLegoStyleViewModel,
        IKvsLegoPluginStatusViewModel pluginStatus,
        Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog logger,
        Brarovo.Front.Api.Lightning.Domain.Interfaces.IErrorParser errorParser
	)
	{
		ErrorParser = errorParser;
		Logger = logger;
		this.currentAgent = agent;
		this.ZoneOrders = zoneOrders;
		this.ZoneC = zoneC;
		this.ZoneD = zoneD;
        this.PluginStatus = pluginStatus;
        IsMiniOrbScreenVisible = false;
        IsVisibleZoneD = false;
		this.KvsLegoStyleViewModel = kvsLegoStyleViewModel;
		// Подписка на обновление из Агента
		this.currentAgent.Event += Update;
		this.GetTitle();
	}
	
	~KvsLegoViewModel()
    {
		// Отписка от обновления агента
        this.currentAgent.Event -= Update;
        this.errorTimer?.Dispose();
    }

	/// <summary>
	/// Обновление
	/// </summary>
	/// <param name="window"></param>
	public void Update(IWindowInfoBase window)
    {
        if (window is IWindowRestartInfo)
        {
            return;
        }
        Update(window as KVS.Models.Interfaces.IWindowInfo);

	}

    private void Update(KVS.Models.Interfaces.IWindowInfo window)
        {
		if (window != null)
        {
			if (window.ChangeStatus)
			{
				this.ZoneC.ManualUpdate(window);
			}
			else
			{
				if (!IsPreLoading && (this.oldColumns != window.Zoom.Columns ||
				    this.oldRows != window.Zoom.Rows))
				{
					IsPreLoading = true;
				}
				this.oldColumns = window.Zoom.Columns;
				this.oldRows = window.Zoom.Rows;
	            this.KvsLegoStyleViewModel.ManualUpdate(window);

	            this.ZoneOrders.ManualUpdate(window);

	            this.ZoneC.ManualUpdate(window);

	            this.ZoneD.ManualUpdate(window);

				bool isOldVisible = IsVisibleZoneD;
				bool isMiniOrbScreenVisibleOld = IsMiniOrbScreenVisible;

				// Обновление состояния окна манипулятора
				IsVisibleZoneD = window.KvsBaseInfo.TouchScreenEnabled;
				IsMiniOrbScreenVisible = window.IsMiniOrbScreenVisible;

				// Обновление ErrorSpan в зависимости от состояния IsMiniOrbScreenVisible
				if (IsMiniOrbScreenVisible && ErrorSpan != 2)
					ErrorSpan = 2;
				else if (!IsMiniOrbScreenVisible && ErrorSpan != 1)
					ErrorSpan = 1;

				// Условия обновления formsOrderPanel
				if (isOldVisible != window.KvsBaseInfo.TouchScreenEnabled ||
					isMiniOrbScreenVisibleOld != IsMiniOrbScreenVisible)
				{
					Updated = DateTime.Now;
				}
			}

			if (!String.IsNullOrWhiteSpace(window.ExceptionMessage))
	        {
	            ExceptionMessage = window.ExceptionMessage;
	            HasError = true;

	            TryCountMessage = ErrorParser?.GetRetryText(window.TryCount, window.TryCountLimit, false) ?? string.Empty;
				TryCountMessageVisible = window.TryCount != 0 && window.TryCount != window.TryCountLimit;
				TryCount = window.TryCount;
				if (IsPreLoading)
	            {
	                IsPreLoading = false;
	            }
	        }
	        else
	        {
	            HasError = false;
			}

			IsNeedPlaySound = window.IsNeedPlaySound;

			if (window.LoadingHistory)
			{
				IsPreLoading = true;
			}
			else
			{
				if (IsPreLoading == true)
				{
					IsPreLoading = false;
				}
			}


	        if (window.ShowingHistoryIsEmpty && window.ShowingErrorWithTimer && !ShowingErrorWithTimer)
	        {
	            Logger?.Info("Open error history message");
	            ShowingErrorWithTimer = true;
	            timerId = System.Guid.NewGuid();
	            ExceptionMessageWithTimer = ErrorParser?.GetInternalErrorText("HistoryIsEmptyError") ?? "Нет ни одного заказа в истории. Для закрытия окна манипулятором повторно нажмите кнопку \"ПОКАЗАТЬ ОБСЛУЖЕН. ЗАКАЗЫ\"";
	            this.errorTimer = new Timer((System.Object id) =>
	            {
	                if (this.timerId == id as System.Guid?)
	                {
	                    this.zoneD.LastHistoryButtonClick();
	                }
	            }, this.timerId, window.EmptyHistoryMessageTimeout * 1000, 0);
	        }

	        if (window.ShowingOldOrdersError && window.ShowingErrorWithTimer && !ShowingErrorWithTimer)
	        {
	            Logger?.Info("Open error old orders message");
	            ShowingErrorWithTimer = true;
	            ShowingOldOrdersError = true;
	            timerId = System.Guid.NewGuid();
	            ExceptionMessageWithTimer = ErrorParser?.GetInternalErrorText("ParsingOldOrdersError") ?? "Имеются неполученные заказы!";
	            this.errorTimer = new Timer((System.Object id) =>
	            {
	                if (this.timerId == id as System.Guid?)
	                {
	                    CloseOldOrdersError();
	                }
	            }, this.timerId, window.OldOrdersMessageTimeout * 1000, 0);
	        }

	        if (!window.ShowingOldOrdersError && this.ShowingOldOrdersError)
	            ShowingOldOrdersError = false;

	        if (window.HidingErrorWithTimer && this.ShowingErrorWithTimer)
	        {
	            Logger?.Info("Close error with timer message");
	            this.timerId = System.Guid.NewGuid();
	            this.ShowingErrorWithTimer = false;
	            errorTimer?.Dispose();
	        }
		}

		this.PluginStatus.ManualUpdate(window);
    }

    /// <summary>
    /// Отправка нажатия клавиш
    /// </summary>
    /// <param name="e"></param>
    public void SendKeyAction(KeyEventArgs e)
    {
	    this.Action(e);
    }
	
    /// <summary>
    /// Событие при закрытии станицы
    /// </summary>
    public void OnClosed()
    {
        IInputInfo info = new KVS.Models.InputInfo();
        // Отправка сообщения на закрытие окошка манипулятора.
        info.Type = FrontLightning.Common.Enums.InputType.ToDebugScreen;
        this.currentAgent.SendAction(info);
    }

    /// <summary>
    /// Отправка команды активации
    /// </summary>
    /// <param name="argument"></param>
	public void LetsGo(string argument)
    {
        this.currentAgent.LetsGo(argument);
    }

    #endregion
	
	#region Private methods

    private void GetTitle()
	{
		// получить version
		string name = "LightningKVS";
			
		Version ver = Assembly.GetExecutingAssembly().GetName().Version;
			
		string version = ver?.ToString();
			
		var host = Dns.GetHostEntry(Dns.GetHostName());

		string ip = String.Empty;

		foreach (IPAddress address in host.AddressList)
		{
			if (address.AddressFamily == AddressFamily.InterNetwork)
			{
				ip = address.ToString();
			}
		}

		string machineName = Environment.MachineName;

		this.ProgramTitle = $"{name} v{version} (ip={ip}) (ws={machineName})";
		Logger?.Info("ProgramTitle = "+ this.ProgramTitle);

	}

	private void Action(KeyEventArgs keyEvent)
	{
		switch (keyEvent.Key)
		{
			case Key.Enter:
			case Key.Left:
			case Key.Right:
			case Key.F7:
			case Key.F8:
			case Key.F9:
			case Key.F10:
			case Key.F11:
				this.zoneOrders.KeyClickAction(keyEvent.Key);
				break;
		}
	}

    /// <summary>
    /// Метод , который используется для закрытия ошибки с просроченными заказами
    /// </summary>
    public void CloseOldOrdersError() { 
        if (!this.ShowingOldOrdersError)
            return;
        IInputInfo obj = new KVS.Models.InputInfo();
        obj.Id = Brarovo.Front.Api.Lightning.Domain.Constants.IdOperations.CloseErrorTimeout;
        obj.Type = FrontLightning.Common.Enums.InputType.SendIdOperation;
        currentAgent.SendAction(obj);
    }
	
	#endregion
}
