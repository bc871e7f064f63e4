using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AllaVio.Core;

namespace AllaVio;

/// <summary>
/// One week at a time. The bars are the time worked each day, next to the week's totals, and below them
/// the detail of the picked day. Click a bar to read that day.
/// </summary>
public partial class WeekPage:UserControl, IPage
{
    private int offset;
    private string? picked;
    private readonly Dictionary<string, DaysReply> months=new();
    private string? drawn;

    /// <summary>Dates are formatted and parsed in the invariant culture.</summary>
    private static readonly CultureInfo Inv=CultureInfo.InvariantCulture;


    public WeekPage()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Starts again at this week, with every month fetched afresh, each time the page is shown.
    /// </summary>
    public async void Shown()
    {
        picked=null;
        offset=0;
        months.Clear();                                                                                     // fresh every visit: clock-ins change what a day looks like
        await Load();
    }

    private DateTime Monday()
    {
        DateTime today=Pk.Of(App.Now()).Date;
        // DayOfWeek has Sunday as 0, so (n+6)%7 counts days since Monday: Sunday 0 gives 6,
        // Wednesday 3 gives 2. Each offset step moves a whole week.
        return today.AddDays(-(((int)today.DayOfWeek+6)%7)+7*offset);
    }

    private async Task Load()
    {
        // A week can straddle a month; Days is keyed by month.
        DateTime mon=Monday();
        // Saturday is mon+5, so a week needs at most two months; Distinct fetches one when both
        // days fall in the same month.
        foreach(string m in new[]{mon,mon.AddDays(5)}.Select(d => d.ToString("yyyy-MM",Inv)).Distinct())
            if(string.CompareOrdinal(m,"2026-10")>=0)                                                      // nothing exists before this month
                try
                {
                    // A month that fails keeps any reply already stored under its key, and Row
                    // then reads from that.
                    months[m]=await App.Api.Days(m);
                }
                catch(ApiException)
                {
                    // the week is drawn without this month
                }

        Refresh();
    }


    /// <summary>
    /// The first seven characters of "yyyy-MM-dd" are the month key used in months.
    /// </summary>
    private DayRow? Row(string date)=>months.TryGetValue(date[..7],out DaysReply? d)
            ? d.Days.FirstOrDefault(x => x.Date==date)
            : null;

    /// <summary>The name a screen reader gives a day bar: "Wednesday 19 August".</summary>
    private static void SetReaderName(Button b,string date)=>AutomationProperties.SetName(b,DateTime.ParseExact(date,"yyyy-MM-dd",Inv).ToString("dddd d MMMM",Inv));

    /// <summary>Redraw. A <c>string drawn</c> fingerprint skips the work when nothing shown has changed.</summary>
    public void Refresh()
    {
        DateTimeOffset now=App.Now();
        string today=Pk.Date(now);
        DateTime mon=Monday();
        // Six days only, Monday to Saturday; a Sunday is never drawn or counted.
        string[] days=Enumerable.Range(0,6).Select(i => mon.AddDays(i).ToString("yyyy-MM-dd",Inv)).ToArray();
        // Only set after a week change or a fresh visit; a click sets picked itself.
        picked??=days.Contains(today)?today:days[0];
        // Today's seconds come from the running tracker, not the fetched row, so time still on the
        // clock is counted.
        int Secs(string d)=>d==today?App.Tracker.TodaySeconds(now):Row(d)?.Seconds??0;
        // The minute of the clock is in the fingerprint, so a redraw happens at most once a minute
        // while nothing else changes. A pick changes picked, and a new month changes the count.
        string fingerprint=offset+"|"+picked+"|"+Pk.Hm(now)+"|"+months.Count+"|"+App.Tracker.Mode;
        if(fingerprint==drawn)
        {
            // Rebuilding the bars and the list when nothing changed would keep a screen reader announcing.
            return;
        }

        drawn=fingerprint;

        Range.Text=mon.ToString("%d",Inv)+" to "+mon.AddDays(5).ToString("d MMMM",Inv);
        Title.Text=offset==0
            ?"This week"
            :offset==-1
                ?"Last week"
                :"Week of "+mon.ToString("d MMM",Inv);

        Next.IsEnabled=offset<0;
        Prev.IsEnabled=string.CompareOrdinal(mon.AddDays(-1).ToString("yyyy-MM",Inv),"2026-10")>=0;

        // The first fetched month gives the needed minutes; a week across two months uses
        // whichever came first.
        var need=months.Values.FirstOrDefault()?.NeededMinutesPerDay
            ?? App.Tracker.Config?.NeededMinutes
            ?? 440;
        int needSec=need*60;
        NeededText.Text=Pk.Span(needSec)+" needed";
        // The scale is never below 125% of needed time, so with 440 min needed (26400 s) the
        // tallest bar fills 240px only above 33000 s.
        double max=Math.Max(needSec*1.25,days.Max(Secs));

        // Each bar's height is a share of the tallest day, or of a quarter over the needed time.
        Bars.Children.Clear();

        foreach(var d in days)
        {
            var row=Row(d);
            int s=Secs(d);
            bool off=row is not null&&!row.Working;
            bool sel=d==picked;
            var time=new TextBlock
            {
                Text=off
                    ?"off"
                    :s>0
                        ?Pk.Span(s)
                        :"",
                FontSize=13,
                FontWeight=FontWeights.SemiBold,
                HorizontalAlignment=HorizontalAlignment.Center,
                Foreground=Ui.Brush(off?"Faint":"Ink"),
                Margin=new(0,0,0,8)
            };
            var bar=new Border
            {
                Height=s>0
                    ?Math.Max(6,240*s/max)
                    :6,
                MaxWidth=74,
                CornerRadius=new(12),
                Background=off
                    ?Brushes.Transparent
                    :d==today
                        ?Ui.Brush("Accent")
                        :s>0
                            ?new SolidColorBrush(Color.FromRgb(0xb9,0xa9,0xf7))
                            :Ui.Brush("Fill"),
                BorderBrush=sel?Ui.Brush("Ink"):off?Ui.Brush("Line"):null,
                BorderThickness=new(sel?2:off?1:0)
            };
            var dock=new DockPanel
            {
                Height=240,
                LastChildFill=false
            };
            DockPanel.SetDock(bar,Dock.Bottom);
            DockPanel.SetDock(time,Dock.Bottom);
            dock.Children.Add(bar);
            dock.Children.Add(time);
            var name=new TextBlock
            {
                Text=DateTime.ParseExact(d,"yyyy-MM-dd",Inv).ToString("ddd",Inv),
                FontSize=13,
                Height=17,
                HorizontalAlignment=HorizontalAlignment.Center,
                Margin=new(0,8,0,0),
                FontWeight=sel?FontWeights.Bold:FontWeights.Normal,
                Foreground=Ui.Brush(sel?"Ink":"Muted")
            };
            var pick=new Button
            {
                Style=(Style)FindResource("RowLink"),
                Background=Brushes.Transparent,
                BorderThickness=new Thickness(0),
                Padding=new Thickness(0),
                Margin=new(8,0,8,0),
                Content=new StackPanel{Children={dock,name}}
            };

            // "Mon" and "0:00" are two text blocks, which a screen reader will not put together; a day is the pair.
            SetReaderName(pick,d);
            // The click redraws at once; picked is in the fingerprint, so the check above lets it
            // through.
            pick.Click+=(_,_)=>{picked=d;Refresh(); };
            // The bars are rebuilt on every pick, so the picked bar takes the focus back when the focus was in Bars.
            if(d==picked&&Bars.IsKeyboardFocusWithin)
                pick.Loaded+=(_,_)=>pick.Focus();
            Bars.Children.Add(pick);
        }

        // The needed-time line, placed from the bottom of the track: the day name below each bar takes 25px.
        NeededLine.Margin=new(8,0,8,25+240*needSec/max);

        Worked.Text=Pk.Span(days.Sum(Secs));
        // The rule comes from the first fetched month that sets LateAfter.
        LateRule? rule=months.Values.Select(m => m.LateRule).FirstOrDefault(r => r?.LateAfter is not null);
        OnTimeLabel.Text=rule is not null ? "In by "+rule.LateAfter : "Clocked in on time";
        RuleLine.Text=rule is not null?$"Late = in after {rule.LateAfter}. Only after {rule.CountsAfter??"09:25"} is counted as leave. Pick a day to see why.":"";
        RuleLine.Visibility=Ui.Show(rule is not null);

        var onTimes=days.Select(Row).Where(r => r?.FirstStart is not null).ToList();
        // A null entry counts as a day in the total but never as on time, until the row for today
        // exists.
        if(days.Contains(today) && Row(today)?.FirstStart is null && App.Tracker.TodaySeconds(now)>0)              // today, not yet written down
            onTimes.Add(null);
        // Only days with a first start are counted; "—" when none are.
        OnTime.Text=onTimes.Count>0?(onTimes.Count(r => r is not null&&r.LateMinutes==0 )+" of "+onTimes.Count+" days"):"—";
        double leave=days.Sum(d => Row(d)?.Leave ?? 0);
        LeaveWeek.Text=leave>0
            ?TodayPage.Days(leave,false)
            :"None";

        FillDay(picked,today,now);
    }

    private void FillDay(string date,string today,DateTimeOffset now)
    {
        var row=Row(date);
        bool isToday=date==today;
        // Same source as Secs in Refresh, so the day detail and the bar agree.
        int secs=isToday?App.Tracker.TodaySeconds(now):row?.Seconds??0;
        DayKicker.Text=isToday?"TODAY":DateTime.ParseExact(date,"yyyy-MM-dd",Inv).ToString("dddd d MMMM",Inv).ToUpperInvariant();
        DayTitle.Text=secs>0
            ?Pk.Span(secs)+" "+(isToday?"so far":"worked")
            :row is not null&&!row.Working
                ?"Day off"
                :string.CompareOrdinal(date,today)>0
                    ?"Coming up"
                    :"No time";

        // The first clock-in of the day, or, for today while it is not yet written down, the first session's start.
        string? first=row?.FirstStart??(isToday&&App.Tracker.Today?.Sessions.FirstOrDefault()?.Start is string start?Pk.Hm(Pk.Parse(start)):null);

        // With no first start the badge tells leave, asked leave or day off apart; otherwise
        // lateness is shown, and the leave wording only when the row has Late set.
        var (word,kind)=first is null
            ? row switch
            {
                {Leave:>0} => ("On leave","Amber"),
                {PendingLeave:true}=>("Leave asked for","Amber"),
                {Working:false}=>("Saturday off","Muted"),
                _=> ("No clock-in","Muted")
            }
            : row is {LateMinutes:>0} late
                ? ($"In at {first} · {late.LateMinutes} min late{(late.Late is null?"":late.LateCounts?" · counted as leave":" · nothing taken")}",
                    late.LateCounts?"Pink":"Amber")
                : ("In at "+first+" · on time","Green");
        DayBadgeText.Text=word;
        DayBadgeText.Foreground=Ui.Brush(kind=="Muted"?"Soft":kind=="Pink"?"Pink":kind+"Text");
        DayBadge.Background=Ui.Brush(kind=="Muted"?"Fill":kind+"Soft");
        // Badge and reason are hidden for days after today.
        DayBadge.Visibility=Ui.Show(string.CompareOrdinal(date,today)<=0);

        DayWhy.Text=row?.Why??"";
        DayWhy.Visibility=Ui.Show(!string.IsNullOrEmpty(row?.Why) && string.CompareOrdinal(date,today)<=0);

        // Today has every stop and every break to itemise; any other day has only its totals.
        var lines=new List<SessionLine>();
        // Today with no tracker day falls through to nothing, even when a row exists.
        if(isToday&&App.Tracker.Today is not null)
            foreach(var s in App.Tracker.Today.Sessions)
            {
                var from=Pk.Parse(s.Start);
                // An open session runs up to now, so its length grows on each redraw.
                DateTimeOffset stop=s.End is null?now:Pk.Parse(s.End);
                int len=(int)(stop-from).TotalSeconds;
                string how=s.End is null
                    ?"Running"
                    :s.StoppedBy switch
                    {
                        "you"=>"You stopped it",
                        "idle"=>App.Tracker.Config?.RealWorkOn is true?"Stopped: no real work":"Stopped: no keyboard or mouse",
                        "lunch"=>"Lunch",
                        "break"=> BreakNames.BreakTitle(App.Tracker.Config,s.BreakKind),
                        "sleep"=>"The laptop went to sleep",
                        "no heartbeat"=>"The app stopped reporting",
                        "midnight"=>"Midnight",
                        "admin"=>"Changed by an admin",
                        _=>"Stopped"
                    };
                how+=s.Offline==true?" · recorded offline":"";
                if(!string.IsNullOrWhiteSpace(s.Note))
                    how+=" · \""+s.Note+"\"";
                lines.Add(new(Pk.Hm(from)+" to "+(s.End is null?"now":Pk.Hm(stop)),Pk.Span(len),how,Ui.Brush(s.End is null?"Green":"Accent")));
            }
        else if (row is not null)
        {
            if(row.Seconds>0)
                lines.Add(new("On the timer",Pk.Span(row.Seconds),first!=null?"First start "+first:"",Ui.Brush("Accent")));
            if(row.Leave>0)
                lines.Add(new("Leave",TodayPage.Days(row.Leave,false),"Counted against your allowance",Ui.Brush("Amber")));
            if(row.Deducted>0)
                lines.Add(new("Late or short",TodayPage.Days(row.Deducted,false),"Taken as leave under the late rule",Ui.Brush("Pink")));
        }

        Rows.ItemsSource=lines;
    }

    private async void OnPrev(object sender,RoutedEventArgs e)
    {
        // picked is cleared so the new week picks today or its Monday.
        offset--;
        picked=null;
        await Load();
    }

    private async void OnNext(object sender,RoutedEventArgs e)
    {
        offset++;
        picked=null;
        await Load();
    }
    private void OnMissing(object sender,RoutedEventArgs e)=>App.Shell.Go("missing");
}
