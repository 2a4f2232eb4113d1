/*
 * Builds a three-page settings window (general, account, Explorer context menu) in the
 * constructor, where each page is a vertical flow of rounded cards and the sidebar buttons choose
 * which page is visible. The form stores no settings of its own. User edits raise events for the
 * owner to act on, and the owner pushes state back through the Set* methods. Those methods raise
 * `_syncing` so the CheckedChanged handlers don't send the same change back as a new event.
 * Closing by the user only hides the window, so one instance is reused, and ApplyTheme recolors
 * every control after a theme switch.
 */
namespace MidaVel;
public sealed class SettingsForm : Form
{
    private readonly Panel _sidebar,_pageHost,_footer;private readonly FlowLayoutPanel _navigation;private readonly Label _pageTitle,_pageDescription,_outDir,_account,_points;
    private readonly CheckBox _openAfter,_exitOnEscape,_darkMode,_contextMenuEnabled,_contextMenuGrouped,_contextMenuDirect;
    /// <summary>
    /// Index order matters and is shared with ContextMenuDirectMask and SetContextMenuOptions: 0
    /// extract here, 1 smart extract, 2 extract to folder, 3 compress.
    /// </summary>
    private readonly CheckBox[] _directActionChecks=new CheckBox[4];
    private readonly Label _contextMenuStatus;private readonly ActionButton _accountAction,_invitePoints;private readonly RoundedPanel _accountCard;
    private readonly List<SettingsPage> _pages=new();private readonly List<RoundedPanel> _cards=new();private readonly ToolTip _tips=new();
    /// <summary>
    /// `_shellIconImages` owns every bitmap made by ShellIcon so Dispose can free them. `_syncing`
    /// is true only while code, not the user, is changing check states.
    /// </summary>
    private readonly List<Image> _shellIconImages=new();private bool _loggedIn,_syncing;

    public SettingsForm()
    {
        // KeyPreview lets OnKeyDown see Esc even when a child control has focus.
        Text="设置";Icon=AppBranding.WindowIcon;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.Sizable;ShowInTaskbar=false;MinimizeBox=false;MaximizeBox=false;ClientSize=new(780,520);MinimumSize=new(720,480);Font=UiTheme.Font(9.5f,FontStyle.Regular);AutoScaleDimensions=new(96,96);AutoScaleMode=AutoScaleMode.Dpi;DoubleBuffered=true;KeyPreview=true;
        var surface=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Margin=Padding.Empty,Padding=Padding.Empty};
        // Two columns: a fixed 184-pixel sidebar and a content column that takes the rest. The
        // second row is a 64-pixel footer that later spans both columns.
        surface.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,184));surface.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        surface.RowStyles.Add(new RowStyle(SizeType.Percent,100));surface.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
        Controls.Add(surface);
        _sidebar=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new(14,18,14,12)};
        var navHeader=Label("偏好设置",new(0,0,156,42),true);navHeader.Dock=DockStyle.Top;
        _navigation=new VerticalFlowPanel{Dock=DockStyle.Fill,Margin=Padding.Empty};
        // The header is added after the Fill panel, so it is docked first and takes the top strip,
        // and the navigation fills the space below it.
        _sidebar.Controls.Add(_navigation);_sidebar.Controls.Add(navHeader);
        // Paints a one-pixel separator along the sidebar's right edge.
        _sidebar.Paint+=(_,e)=>{using var pen=new Pen(UiTheme.Border);e.Graphics.DrawLine(pen,_sidebar.Width-1,0,_sidebar.Width-1,_sidebar.Height);};
        surface.Controls.Add(_sidebar,0,0);
        var content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new(28,22,28,8),Margin=Padding.Empty};
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));content.RowStyles.Add(new RowStyle(SizeType.Absolute,76));content.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var header=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
        _pageTitle=Label("",new(0,0,500,34),true);_pageTitle.Font=UiTheme.Font(15,FontStyle.Bold);_pageTitle.Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right;
        _pageDescription=Label("",new(0,41,500,26),false,true);_pageDescription.Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right;
        header.Controls.AddRange(new Control[]{_pageTitle,_pageDescription});content.Controls.Add(header,0,0);
        _pageHost=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};content.Controls.Add(_pageHost,0,1);
        surface.Controls.Add(content,1,0);
        _footer=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
        var footerText=Label("设置会自动保存",new(24,18,240,28),false,true);
        var done=new ActionButton{Text="关闭",AccessibleName="关闭",Compact=true,Primary=true,Size=new(96,36),Anchor=AnchorStyles.Right|AnchorStyles.Top};
        done.Click+=(_,_)=>Close();_footer.Controls.AddRange(new Control[]{footerText,done});
        // Keeps the close button 24 pixels from the footer's right edge at any width.
        _footer.Resize+=(_,_)=>done.Location=new(_footer.Width-done.Width-24,14);
        _footer.Paint+=(_,e)=>{using var pen=new Pen(UiTheme.Border);e.Graphics.DrawLine(pen,0,0,_footer.Width,0);};
        surface.Controls.Add(_footer,0,1);surface.SetColumnSpan(_footer,2);
        // Enter activates the close button.
        AcceptButton=done;

        var general=CreatePage();
        var destination=Card(general,"解压位置",134);
        _outDir=Label("源文件目录",new(16,40,500,38),false,true);_outDir.Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right;
        destination.Controls.Add(_outDir);
        // Only raises an event. The path label changes only when SetOutDir is called.
        AddButton(destination,"选择文件夹…",new(16,86),112,()=>OutDirRequested?.Invoke(this,EventArgs.Empty));
        AddButton(destination,"使用源文件目录",new(140,86),140,()=>ResetOutDirRequested?.Invoke(this,EventArgs.Empty));
        var opening=Card(general,"",84);
        _openAfter=CheckBox("完成后打开解压目录",new(16,14));
        opening.Controls.Add(_openAfter);
        opening.Controls.Add(Label("解压完成后，在文件资源管理器中查看结果。",new(16,44,500,26),false,true));
        // Skipped while `_syncing` is set, so values pushed in by SetOpenAfter don't come back as
        // a user change.
        _openAfter.CheckedChanged+=(_,_)=>{if(!_syncing)OpenAfterChanged?.Invoke(this,EventArgs.Empty);};

        var shortcutCard=Card(general,"",84);
        _exitOnEscape=CheckBox("Esc 退出应用",new(16,14));
        // Starts checked, and SetExitOnEscape may overwrite it later.
        _exitOnEscape.Checked=true;
        shortcutCard.Controls.Add(_exitOnEscape);
        shortcutCard.Controls.Add(Label("开启后，在主窗口按 Esc 退出应用。",new(16,44,500,26),false,true));
        _exitOnEscape.CheckedChanged+=(_,_)=>{if(!_syncing)ExitOnEscapeChanged?.Invoke(this,EventArgs.Empty);};

        var appearanceCard=Card(general,"",84);
        _darkMode=CheckBox("使用深色外观",new(16,14));
        appearanceCard.Controls.Add(_darkMode);
        appearanceCard.Controls.Add(Label("同时切换主窗口和设置窗口的外观。",new(16,44,500,26),false,true));
        _darkMode.CheckedChanged+=(_,_)=>{if(!_syncing)ThemeModeChanged?.Invoke(this,EventArgs.Empty);};
        RegisterPage("常规",GlyphKind.Gear,"常规设置","调整解压位置、完成后的行为与外观。",general);

        var account=CreatePage();
        _accountCard=Card(account,"当前账号",194);_account=Label("未登录",new(16,42,360,28),false,true);
        _account.Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right;_accountCard.Controls.Add(_account);
        _points=Label("剩余积分 —",new(390,42,150,28),false,true);_points.TextAlign=ContentAlignment.MiddleRight;_points.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        _accountCard.Controls.Add(_points);
        // One button serves both actions. `_loggedIn` picks which event fires, and SetAccount
        // changes the caption to match.
        _accountAction=AddButton(_accountCard,"登录账号",new(16,86),112,()=>{if(_loggedIn)LogoutRequested?.Invoke(this,EventArgs.Empty);else LoginRequested?.Invoke(this,EventArgs.Empty);});
        var accountHint=Label("本软件仅解压密码查询需要积分，其他功能可免登录使用",new(16,134,524,44),false,true);
        accountHint.AutoEllipsis=false;accountHint.TextAlign=ContentAlignment.TopLeft;accountHint.Font=UiTheme.Font(9,FontStyle.Regular);
        _accountCard.Controls.Add(accountHint);
        // Hidden at first, and only SetPoints can show it.
        _invitePoints=AddButton(_accountCard,"邀请赚积分",new(140,86),132,()=>InvitationRequested?.Invoke(this,EventArgs.Empty));_invitePoints.Primary=true;_invitePoints.Visible=false;
        RegisterPage("账号",GlyphKind.Key,"账号设置","管理登录状态与剩余积分。",account);

        var shell=CreatePage();
        var contextMenu=Card(shell,"资源管理器右键菜单",356);
        _contextMenuEnabled=CheckBox("启用右键菜单",new(16,42));
        _contextMenuEnabled.Checked=true;
        _contextMenuGrouped=CheckBox("整合到 maxtry解压 子菜单",new(16,78),ShellIcon("brand.ico",AppIcons.Kind.Settings));
        _contextMenuGrouped.Checked=true;
        _contextMenuDirect=CheckBox("分开显示",new(16,114),ShellIcon("extract-smart.ico",AppIcons.Kind.Extract));
        string[] directLabels={"解压到当前位置","智能解压到当前位置","解压到“对应文件名的文件夹”","添加到压缩"};
        Image[] directIcons={ShellIcon("extract-here.ico",AppIcons.Kind.Extract),ShellIcon("extract-smart.ico",AppIcons.Kind.QueryKey),ShellIcon("extract-folder.ico",AppIcons.Kind.Add),ShellIcon("compress.ico",AppIcons.Kind.Compress)};
        // Rows are indented to 44 under the direct option and spaced 34 pixels apart, so index 3
        // sits at y = 150 + 3 × 34 = 252. All start checked.
        for(int index=0;index<directLabels.Length;index++){_directActionChecks[index]=CheckBox(directLabels[index],new(44,150+index*34),directIcons[index]);_directActionChecks[index].Checked=true;}
        var contextHint=Label("Windows 11 中可从“显示更多选项”打开此菜单。",new(16,298,524,42),false,true);
        contextHint.AutoEllipsis=false;contextHint.Font=UiTheme.Font(9,FontStyle.Regular);
        // Concat and Append keep the array order, so the child list follows the layout from top to
        // bottom.
        contextMenu.Controls.AddRange(new Control[]{_contextMenuEnabled,_contextMenuGrouped,_contextMenuDirect}.Concat(_directActionChecks).Append(contextHint).ToArray());
        // Enablement is refreshed before the `_syncing` check, so child states stay correct even
        // during a programmatic update.
        _contextMenuEnabled.CheckedChanged+=(_,_)=>{UpdateContextMenuOptionStates();if(!_syncing)ShellMenuOptionsChanged?.Invoke(this,EventArgs.Empty);};
        // Grouping does not affect which boxes are enabled, so only the event is raised.
        _contextMenuGrouped.CheckedChanged+=(_,_)=>{if(!_syncing)ShellMenuOptionsChanged?.Invoke(this,EventArgs.Empty);};
        _contextMenuDirect.CheckedChanged+=(_,_)=>{UpdateContextMenuOptionStates();if(!_syncing)ShellMenuOptionsChanged?.Invoke(this,EventArgs.Empty);};
        foreach(var check in _directActionChecks)check.CheckedChanged+=(_,_)=>{if(!_syncing)ShellMenuOptionsChanged?.Invoke(this,EventArgs.Empty);};
        // Sets the first enabled states to match the default check values.
        UpdateContextMenuOptionStates();
        var shellStatus=Card(shell,"",108);
        _contextMenuStatus=Label("右键菜单将在启动时注册",new(16,12,524,38),false,true);_contextMenuStatus.AutoEllipsis=false;
        shellStatus.Controls.Add(_contextMenuStatus);
        AddButton(shellStatus,"重新注册",new(16,58),112,()=>ContextMenuRepairRequested?.Invoke(this,EventArgs.Empty));
        RegisterPage("右键菜单",GlyphKind.ContextMenu,"右键菜单管理","选择是否启用菜单，以及菜单的显示方式。",shell);

        // The general page is shown first. This also fills the title and description and sizes its
        // cards.
        SelectPage(_pages[0]);
        ApplyTheme();
    }
    public event EventHandler? LoginRequested;public event EventHandler? LogoutRequested;public event EventHandler? InvitationRequested;
    public event EventHandler? OutDirRequested;public event EventHandler? ResetOutDirRequested;
    public event EventHandler? OpenAfterChanged,ExitOnEscapeChanged,ThemeModeChanged,ShellMenuOptionsChanged,ContextMenuRepairRequested;
    public bool OpenAfter=>_openAfter.Checked;
    public bool ExitOnEscape=>_exitOnEscape.Checked;
    public bool DarkMode=>_darkMode.Checked;
    public bool ContextMenuEnabled=>_contextMenuEnabled.Checked;
    public bool ContextMenuGrouped=>_contextMenuGrouped.Checked;
    public bool ContextMenuDirect=>_contextMenuDirect.Checked;

    /// <summary>
    /// Rebuilds the flag set from the four checkboxes each time it is read. With none checked it
    /// returns None.
    /// </summary>
    public ShellDirectActions ContextMenuDirectMask
    {
        get
        {
            var mask=ShellDirectActions.None;
            if(_directActionChecks[0].Checked)mask|=ShellDirectActions.ExtractHere;
            if(_directActionChecks[1].Checked)mask|=ShellDirectActions.ExtractSmart;
            if(_directActionChecks[2].Checked)mask|=ShellDirectActions.ExtractFolder;
            if(_directActionChecks[3].Checked)mask|=ShellDirectActions.Compress;
            return mask;
        }
    }

    /// <summary>
    /// The Tag text is read later by ApplyControlTheme to choose the text color.
    /// SetContextMenuStatus can also set it to "danger".
    /// </summary>
    private static Label Label(string text,Rectangle bounds,bool bold=false,bool secondary=false)=>new()
    {
        Text=text,Bounds=bounds,AutoEllipsis=true,Font=UiTheme.Font(9.5f,bold?FontStyle.Bold:FontStyle.Regular),
        BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleLeft,Tag=secondary?"secondary":"primary"
    };
    /// <summary>
    /// When an image is given, 4 pixels of right padding separate the image and text from the edge.
    /// </summary>
    private static CheckBox CheckBox(string text,Point location,Image? image=null)=>new()
    {
        Text=text,AccessibleName=text,Location=location,AutoSize=true,Font=UiTheme.Font(10,FontStyle.Regular),
        UseVisualStyleBackColor=false,Image=image,ImageAlign=ContentAlignment.MiddleLeft,
        TextImageRelation=TextImageRelation.ImageBeforeText,Padding=image==null?Padding.Empty:new(0,0,4,0),FlatStyle=FlatStyle.Standard
    };
    /// <summary>
    /// Returns the button so callers can keep it and change its caption or visibility later.
    /// </summary>
    private static ActionButton AddButton(Control parent,string text,Point location,int width,Action action)
    {
        var button=new ActionButton{Text=text,AccessibleName=text,Compact=true,Location=location,Size=new(width,34)};
        button.Click+=(_,_)=>action();parent.Controls.Add(button);return button;
    }
    /// <summary>
    /// Looks for a 20×20 icon in `shell/icons` beside the executable. If the file is missing or
    /// fails to load, the empty catch falls through to a generated icon of the given kind. Both
    /// paths record the bitmap in `_shellIconImages`. The Icon itself is disposed right after
    /// ToBitmap.
    /// </summary>
    private Image ShellIcon(string fileName,AppIcons.Kind fallback)
    {
        var path=Path.Combine(AppContext.BaseDirectory,"shell","icons",fileName);
        try{if(File.Exists(path)) using(var icon=new Icon(path,new Size(20,20))){var image=icon.ToBitmap();_shellIconImages.Add(image);return image;}}catch{}
        var generated=AppIcons.Make(fallback,20);_shellIconImages.Add(generated);return generated;
    }
    /// <summary>
    /// The grouped and direct options depend only on the master switch. The four action boxes also
    /// need the direct option checked. Grouped and direct can both be checked at once.
    /// </summary>
    private void UpdateContextMenuOptionStates()
    {
        var enabled=_contextMenuEnabled.Checked;
        _contextMenuGrouped.Enabled=enabled;
        _contextMenuDirect.Enabled=enabled;
        foreach(var check in _directActionChecks)check.Enabled=enabled&&_contextMenuDirect.Checked;
    }
    /// <summary>
    /// Pages start hidden until SelectPage shows them. Every size change re-fits that page's cards.
    /// </summary>
    private FlowLayoutPanel CreatePage()
    {
        var page=new VerticalFlowPanel{Dock=DockStyle.Fill,Visible=false};
        page.SizeChanged+=(_,_)=>ResizeCards(page);_pageHost.Controls.Add(page);return page;
    }
    /// <summary>
    /// Cards start 560 pixels wide until ResizeCards stretches them. An empty title adds no heading
    /// label. Each card is kept in `_cards` so ApplyTheme can recolor it.
    /// </summary>
    private RoundedPanel Card(FlowLayoutPanel page,string title,int height)
    {
        var card=new RoundedPanel{Size=new(560,height),CornerRadius=12,Margin=new(0,0,0,14),BorderWidth=1};
        if(title.Length>0)card.Controls.Add(Label(title,new(16,10,500,28),true));
        page.Controls.Add(card);_cards.Add(card);return card;
    }
    private void ResizeCards(FlowLayoutPanel page)
    {
        // Leaves room for a vertical scrollbar plus 2 pixels. For example, a 600-pixel client with
        // a 17-pixel scrollbar gives cards 581 pixels. The result is never below 1.
        var width=Math.Max(1,page.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-2);
        foreach(Control card in page.Controls)
        {
            card.Width=width;
            // Stretches labels to 16 pixels short of the card's right edge. The account and points
            // labels are skipped because ResizeAccountRow places them.
            foreach(Control child in card.Controls)if(child is Label label&&label!=_account&&label!=_points)label.Width=Math.Max(1,width-child.Left-16);
            if(card==_accountCard)ResizeAccountRow();
        }
    }
    /// <summary>
    /// The null guard covers resize calls that come while the constructor is still building the
    /// account card.
    /// </summary>
    private void ResizeAccountRow()
    {
        if(_accountCard==null||_account==null||_points==null)return;
        // Points take a third of the card width, clamped to 120–170. At a card width of 560 that
        // gives 186, clamped to 170, so points start at x 374. The account label then gets max(80,
        // 374 − 28) = 346.
        var pointsWidth=Math.Clamp(_accountCard.Width/3,120,170);
        _points.SetBounds(_accountCard.Width-pointsWidth-16,42,pointsWidth,28);
        _account.SetBounds(16,42,Math.Max(80,_points.Left-28),28);
    }
    /// <summary>
    /// Pairs each sidebar button with its page record. The click closure captures that record so
    /// the button selects its own page.
    /// </summary>
    private void RegisterPage(string menu,GlyphKind glyph,string title,string description,Control content)
    {
        var button=new SettingsNavigationButton{Text=menu,Glyph=glyph,Size=new(154,42),Margin=new(0,0,0,6)};
        var page=new SettingsPage(button,content,title,description);
        button.Click+=(_,_)=>SelectPage(page);_pages.Add(page);_navigation.Controls.Add(button);
    }
    private void SelectPage(SettingsPage selected)
    {
        // Exactly one page is visible and one button is marked selected at a time.
        foreach(var page in _pages){page.Button.Selected=page==selected;page.Content.Visible=page==selected;}
        // Re-fits the newly shown page because it may not have been sized while it was hidden.
        selected.Content.BringToFront();_pageTitle.Text=selected.Title;_pageDescription.Text=selected.Description;ResizeCards((FlowLayoutPanel)selected.Content);
    }
    public void ApplyTheme()
    {
        // Skips a form that has already been disposed, since theme changes can still arrive after
        // that.
        if(IsDisposed)return;
        BackColor=UiTheme.Surface;ApplyControlTheme(this);
        _sidebar.BackColor=UiTheme.SurfaceMuted;_navigation.BackColor=UiTheme.SurfaceMuted;_footer.BackColor=UiTheme.Card;
        foreach(var card in _cards){card.FillColor=UiTheme.Card;card.BackColor=UiTheme.Card;card.BorderColor=UiTheme.Border;}
        // Mirrors the current theme into the checkbox under `_syncing`, so applying a theme never
        // raises ThemeModeChanged again.
        _syncing=true;_darkMode.Checked=UiTheme.IsDark;_syncing=false;
        // Native window theming needs a handle. Before one exists, OnHandleCreated applies it
        // instead.
        if(IsHandleCreated)NativeMethods.ApplyWindowTheme(this);
        ResizeAccountRow();Invalidate(true);
    }
    /// <summary>
    /// Walks the whole control tree. Checkboxes and radio buttons get the card color because they
    /// sit on cards, and sidebar buttons keep their own colors.
    /// </summary>
    private static void ApplyControlTheme(Control parent)
    {
        foreach(Control control in parent.Controls)
        {
            if(control is Label label)label.ForeColor=(label.Tag as string)switch{"secondary"=>UiTheme.TextSecondary,"danger"=>UiTheme.Danger,_=>UiTheme.TextPrimary};
            else if(control is CheckBox checkBox){checkBox.BackColor=UiTheme.Card;checkBox.ForeColor=UiTheme.TextPrimary;}
            else if(control is RadioButton radio){radio.BackColor=UiTheme.Card;radio.ForeColor=UiTheme.TextPrimary;}
            else if(control is ActionButton actionButton)actionButton.ApplyTheme();
            else if(control is not SettingsNavigationButton)control.BackColor=UiTheme.Surface;
            // Recurses into every control, including labels and buttons.
            ApplyControlTheme(control);
        }
    }
    public void SetAccount(bool loggedIn,string? email)
    {
        // Points switch to "loading" only when the login state actually changes to logged in.
        // Repeating the same state keeps the current balance, and logging out always clears it.
        var accountChanged=_loggedIn!=loggedIn;
        _loggedIn=loggedIn;_account.Text=loggedIn?(string.IsNullOrWhiteSpace(email)?"已登录":email!):"未登录";
        _accountAction.Text=loggedIn?"退出登录":"登录账号";_accountAction.AccessibleName=_accountAction.Text;
        if(!loggedIn)ClearPoints();
        else if(accountChanged)SetPointsLoading();
        ResizeAccountRow();
    }
    public void SetPointsLoading()
    {
        if(IsDisposed)return;
        _points.Tag="secondary";_points.ForeColor=UiTheme.TextSecondary;_points.Text="剩余积分 加载中…";_invitePoints.Visible=false;
    }
    public void SetPoints(int points)
    {
        if(IsDisposed)return;
        // The invite button appears only when logged in with fewer than 10 points: 9 shows it, 10
        // hides it.
        _points.Tag="secondary";_points.ForeColor=UiTheme.TextSecondary;_points.Text=$"剩余积分 {points}";_invitePoints.Visible=_loggedIn&&points<10;
    }
    public void SetPointsError()
    {
        if(IsDisposed)return;
        _points.Tag="danger";_points.ForeColor=UiTheme.Danger;_points.Text="剩余积分 获取失败";_invitePoints.Visible=false;
    }
    public void ClearPoints()
    {
        if(IsDisposed)return;
        _points.Tag="secondary";_points.ForeColor=UiTheme.TextSecondary;_points.Text="剩余积分 —";_invitePoints.Visible=false;
    }
    /// <summary>
    /// An empty or blank path shows the default source-folder text. The tooltip repeats the full
    /// text because the label may cut it off with an ellipsis.
    /// </summary>
    public void SetOutDir(string? path){_outDir.Text=string.IsNullOrWhiteSpace(path)?"源文件目录（在压缩包旁创建同名文件夹）":path!;_tips.SetToolTip(_outDir,_outDir.Text);}
    public void SetOpenAfter(bool value){_syncing=true;_openAfter.Checked=value;_syncing=false;}
    public void SetExitOnEscape(bool value){_syncing=true;_exitOnEscape.Checked=value;_syncing=false;}
    /// <summary>
    /// Short form: grouped means no direct items, and not grouped means direct with all four
    /// actions.
    /// </summary>
    public void SetContextMenuOptions(bool enabled,bool grouped)
    {
        SetContextMenuOptions(enabled,grouped,!grouped,grouped?ShellDirectActions.None:ShellDirectActions.All);
    }
    public void SetContextMenuOptions(bool enabled,bool grouped,bool direct,ShellDirectActions directMask)
    {
        // `_syncing` wraps every assignment so none of the CheckedChanged handlers raise
        // ShellMenuOptionsChanged. Enablement is refreshed explicitly at the end.
        _syncing=true;
        _contextMenuEnabled.Checked=enabled;
        _contextMenuGrouped.Checked=grouped;
        _contextMenuDirect.Checked=direct;
        _directActionChecks[0].Checked=directMask.HasFlag(ShellDirectActions.ExtractHere);
        _directActionChecks[1].Checked=directMask.HasFlag(ShellDirectActions.ExtractSmart);
        _directActionChecks[2].Checked=directMask.HasFlag(ShellDirectActions.ExtractFolder);
        _directActionChecks[3].Checked=directMask.HasFlag(ShellDirectActions.Compress);
        UpdateContextMenuOptionStates();
        _syncing=false;
    }
    /// <summary>
    /// Sets the Tag as well as the color so a later ApplyTheme keeps the error color.
    /// </summary>
    public void SetContextMenuStatus(string text,bool error=false){_contextMenuStatus.Text=text;_contextMenuStatus.Tag=error?"danger":"secondary";_contextMenuStatus.ForeColor=error?UiTheme.Danger:UiTheme.TextSecondary;}
    /// <summary>
    /// Rounded corners and the window theme are applied as soon as a native handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);NativeMethods.EnableRoundedWindow(this);NativeMethods.ApplyWindowTheme(this);}
    protected override void OnShown(EventArgs e)
    {
        // Centers on the owner's bounds, or on the screen's working area when there is no owner.
        base.OnShown(e);var area=Screen.FromControl(Owner??this).WorkingArea;var owner=Owner?.Bounds??area;
        // Clamps the result into the working area. For example, an owner at x 0 with width 400 and
        // a form 780 wide gives −190, which is clamped to the area's left edge. Math.Max keeps the
        // bounds valid when the form is wider than the area.
        Location=new(Math.Clamp(owner.Left+(owner.Width-Width)/2,area.Left,Math.Max(area.Left,area.Right-Width)),Math.Clamp(owner.Top+(owner.Height-Height)/2,area.Top,Math.Max(area.Top,area.Bottom-Height)));
    }
    /// <summary>
    /// A user close, including the close button and Esc, is cancelled and the form is hidden for
    /// reuse. Other close reasons go ahead normally.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}base.OnFormClosing(e);}
    /// <summary>
    /// Esc goes through Close, so it also just hides the window.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e){if(e.KeyCode==Keys.Escape){Close();e.SuppressKeyPress=true;}base.OnKeyDown(e);}
    /// <summary>
    /// Frees the tooltip and every icon bitmap made by ShellIcon.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){_tips.Dispose();foreach(var image in _shellIconImages)image.Dispose();_shellIconImages.Clear();}base.Dispose(disposing);}
    /// <summary>
    /// Links one sidebar button to its page content and the header text shown when that page is
    /// selected.
    /// </summary>
    private sealed record SettingsPage(SettingsNavigationButton Button,Control Content,string Title,string Description);
}
