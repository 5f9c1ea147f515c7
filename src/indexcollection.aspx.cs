/*
 * Administers indexing for one collection from a logged-in session. It reads the indexing account
 * from the site config, carries out the requested indexaction if there is one, and then reloads
 * the collection's schedule into public fields for the page markup. Page_Load resolves every path
 * from the site root and checks collectionid before any other method runs, since all of them build
 * file paths, task names and the indexer's arguments from it. Each action works through the
 * TaskScheduler library's ScheduledTasks: it deletes and recreates a task named after the
 * collection that runs the bundled tabuladx.exe with an /op argument.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using TaskScheduler;
public partial class indexcollection : System.Web.UI.Page
{
    /// <summary>
    /// Collection id from the request; it becomes part of file paths, task names and the indexer's
    /// command line.
    /// </summary>
    public string collectionid;
    public string indexAction;
    /// <summary>
    /// Full path of the indexer executable under the site's bin folder, set in Page_Load.
    /// </summary>
    public string tabuladxEXE="";
    /// <summary>
    /// Quoted and escaped form of collectionid, built in Page_Load and passed after /id= on every
    /// task's command line.
    /// </summary>
    public string idArgument = "";
    /// <summary>
    /// Site-wide config that holds the indexing account, read by doGet.
    /// </summary>
    public string configDef = "";
    public string appDir;

    /// <summary>
    /// Per-collection config whose schedule element getSchedule reads and saveSchedule rewrites.
    /// </summary>
    public string collectionDef;

    /// <summary>
    /// Indexing account read by doGet. An empty username means tasks get no account information,
    /// and the password is held decrypted.
    /// </summary>
    public string indexUsername="";
    public string indexUserPassword="";

    /// <summary>
    /// Schedule values as stored in the collection config, filled by getSchedule at the end of
    /// Page_Load for the page to render.
    /// </summary>
    public string schedulehour;
    public string scheduleminute;
    public string scheduleampm;
    public string scheduledate;
    public string scheduletype;

    protected void Page_Load(object sender, EventArgs e)
    {
        // A session not marked authenticated is sent to the logon page, and Response.End stops the
        // request here, so nothing below runs for it.
        if ((string)Session["AUTHENTICATED"] != "Y")
        {
            Response.Write("<SCRIPT>parent.location='main.aspx?mode=logon'</SCRIPT>");
            Response.End();
        }

        string servpath;
        
        // The site root is found by cutting "/collections.aspx" off that page's mapped path, which
        // relies on forward slashes. For example, /srv/app/collections.aspx gives /srv/app and the
        // config path /srv/app/config/tabuladx_config.xml.
        servpath = HttpContext.Current.Server.MapPath("collections.aspx");
        servpath = servpath.Substring(0, servpath.IndexOf("/collections.aspx"));
        configDef = servpath + "/config/tabuladx_config.xml";
    
        collectionid = Request["collectionid"];
		indexAction = Request["indexaction"];

        tabuladxEXE = servpath + "/bin/tabuladx.exe";
        // For collectionid docs this is <root>/collections/docs/config_docs.xml.
        collectionDef = servpath + "/collections/" + collectionid + "/config_" + collectionid + ".xml";
        // The id is accepted only if the folder it names sits directly inside collections. For
        // example, docs resolves to <root>/collections/docs, whose parent matches, while ../x or
        // a/b resolve to a different parent. TrimEnd lets docs/ count as docs.
        if (System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(servpath + "/collections/" + collectionid).TrimEnd('/')) != System.IO.Path.GetFullPath(servpath + "/collections"))
        {
            Response.Write("<SCRIPT>alert('Error - collectionid is not valid');</SCRIPT>");
            Response.End();
        }
        // The id quoted, so that it stays one argument of the indexer's command line.
        idArgument = "\"" + collectionid.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        
        // The head is written straight to the response, ahead of the page's own markup.
        Response.Write("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">");
        Response.Write("<html xmlns=\"http://www.w3.org/1999/xhtml\" >");
        Response.Write("<head runat=\"server\">");
        Response.Write("<title>Collections</title>");
        Response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\" title=\"1024px style\" media=\"screen,projection\" />");
        Response.Write("</head>");

        // doGet must run before the action dispatch, because runNow, clearNow and saveSchedule
        // attach indexUsername and indexUserPassword to the task they create.
        doGet();

        if (indexUsername == "")
        {
            Response.Write("<SCRIPT>alert(\"Warning - the index username and password under Settings are blank, so no user ID has been assigned to this batch job.  If indexing does not appear to run correctly please enter an appropriate Username and Password in Settings\");</script>");
        }

        // At most one action runs per request; any other or missing indexaction only displays the
        // schedule.
        if (indexAction == "indexnow")
        {
            runNow();
        }
        else if (indexAction == "clearnow")
        {
            clearNow();
        }
        else if (indexAction == "save")
        {
            saveSchedule();
        }

        // Read after the dispatch, so a schedule saved in this request is what the page shows.
        getSchedule();

	}

    /// <summary>
    /// Loads the indexing account from the site config. Both elements must exist: a missing one
    /// makes SelectSingleNode return null and the InnerText read throws.
    /// </summary>
    private void doGet()
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(configDef);

        XmlNode node = doc.SelectSingleNode("/tabuladx/indexusername");

        indexUsername = node.InnerText;

        node = doc.SelectSingleNode("/tabuladx/indexuserpassword");

        // A blank stored password is kept blank instead of being passed to DecryptData.
        if (node.InnerText == "")
            indexUserPassword = "";
        else
        indexUserPassword = tabuladx.Crypto.DecryptData(node.InnerText, "tdx2");
    }

    /// <summary>
    /// Writes one line per scheduled task, opening and closing each task in turn before disposing
    /// the ScheduledTasks instance.
    /// </summary>
    private void doListTasks()
    {
        ScheduledTasks st = new ScheduledTasks();


        string[] taskNames = st.GetTaskNames();
        foreach (string taskName in taskNames)
        {
            Task tsk = st.OpenTask(taskName);
            Response.Write("<BR>" + tsk.ToString());

            tsk.Close();


        }

        // Call IDisposable.Dispose to free resources used internally by the class.
        st.Dispose();

    }

    /// <summary>
    /// Copies the five schedule elements of the collection config into the public fields; each
    /// element must be present.
    /// </summary>
    private void getSchedule()
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(collectionDef);

        XmlNode node = doc.SelectSingleNode("/collection/schedule/scheduletype");

        scheduletype= node.InnerText;


        node = doc.SelectSingleNode("/collection/schedule/scheduledate");

        scheduledate = node.InnerText;


        node = doc.SelectSingleNode("/collection/schedule/schedulehour");

        schedulehour = node.InnerText;


        node = doc.SelectSingleNode("/collection/schedule/scheduleminute");

        scheduleminute = node.InnerText;


        node = doc.SelectSingleNode("/collection/schedule/scheduleampm");

        scheduleampm = node.InnerText;

    }
    /// <summary>
    /// Stores the posted schedule in the collection config, then rebuilds the collection's
    /// TabulaDX_&lt;id&gt;_SCHEDULE task from it.
    /// </summary>
    private void saveSchedule()
    {

        string hour = Request["hour"];
        string minute = Request["minute"];
        string ampm = Request["ampm"];
        string date = Request["scheduledate"];
        string type = Request["scheduletype"];

        XmlDocument doc = new XmlDocument();
        doc.Load(collectionDef);

        XmlNode node = doc.SelectSingleNode("/collection/schedule/scheduletype");

        node.InnerText = type;


        node = doc.SelectSingleNode("/collection/schedule/scheduledate");

        node.InnerText = date;

        node = doc.SelectSingleNode("/collection/schedule/schedulehour");

        node.InnerText = hour;


        node = doc.SelectSingleNode("/collection/schedule/scheduleminute");

        node.InnerText = minute;


        node = doc.SelectSingleNode("/collection/schedule/scheduleampm");

        node.InnerText = ampm;

        // The config is saved before the task is touched, so a failure further down leaves the new
        // values on disk without a matching task.
        doc.Save(collectionDef);

        ScheduledTasks sts = new ScheduledTasks();
        Task oTask;


        // Deleting first frees the name for CreateTask. An ArgumentException here means the name
        // was still taken, and the method stops with a message.
        try
        {

            sts.DeleteTask("TabulaDX_" + collectionid + "_SCHEDULE");

            oTask = sts.CreateTask("TabulaDX_" + collectionid + "_SCHEDULE");

        }
        catch (System.ArgumentException)
        {
            Response.Write("Task name already exists");
            sts.Dispose();
            return;
        }

        oTask.ApplicationName = tabuladxEXE;
        oTask.Parameters = "/id=" + idArgument + " /op=index";
        oTask.Comment = "Tabula DX indexing for Collection " + collectionid;

        if (indexUsername != "") oTask.SetAccountInformation(indexUsername, indexUserPassword);

        // Date and 12-hour time are combined and parsed into the run-once start; malformed form
        // values make Parse or ToInt16 throw.
        string fulldatetime = date + " " + hour + ":" + minute + ":00 " + ampm;

        DateTime tdate = System.DateTime.Parse(fulldatetime);

        short shour = Convert.ToInt16(hour);
        short sminute = Convert.ToInt16(minute);

        DateTime curdate = System.DateTime.Now;

        DaysOfTheWeek days = DaysOfTheWeek.Sunday;

        // Only these types use the chosen date: its weekday feeds the weekly trigger and its day
        // of month the monthly one. For other types curdate stays at the current time and days at
        // Sunday.
        if ((type == "once") || (type == "weekly") || (type == "monthly"))
        {
            curdate = System.DateTime.Parse(date);

            if (curdate.DayOfWeek == DayOfWeek.Sunday) days = DaysOfTheWeek.Sunday;
            if (curdate.DayOfWeek == DayOfWeek.Monday) days = DaysOfTheWeek.Monday;
            if (curdate.DayOfWeek == DayOfWeek.Tuesday) days = DaysOfTheWeek.Tuesday;
            if (curdate.DayOfWeek == DayOfWeek.Wednesday) days = DaysOfTheWeek.Wednesday;
            if (curdate.DayOfWeek == DayOfWeek.Thursday) days = DaysOfTheWeek.Thursday;
            if (curdate.DayOfWeek == DayOfWeek.Friday) days = DaysOfTheWeek.Friday;
            if (curdate.DayOfWeek == DayOfWeek.Saturday) days = DaysOfTheWeek.Saturday;

        }

        // Converts 12-hour form to 24 hours: 12 AM becomes 0, 12 PM becomes 12, 3 PM becomes 15,
        // and 3 AM stays 3.
        if (shour == 12) shour = 0;
        if (ampm == "PM") shour += 12;

        // The none type removes the newly created task again, leaving the collection without a
        // schedule task.
        if (type == "none")
        {

            oTask.Triggers.Dispose();
            sts.DeleteTask("TabulaDX_" + collectionid + "_SCHEDULE");

            sts.Dispose();
            Response.Write("<script>alert('Schedule Updated');</script>");
        }
        else
        {
            if (type == "once") 
            {
                oTask.Triggers.Add(new RunOnceTrigger(tdate));
            }
            else if (type == "daily")
            {
                oTask.Triggers.Add(new DailyTrigger(shour, sminute));

            }
            else if (type == "weekly")
            {
                oTask.Triggers.Add(new WeeklyTrigger(shour, sminute, days));
            }
            else if (type == "monthly")
            {
                // A monthly run on the chosen day of month, e.g. day 15 for a date falling on the
                // 15th.
                int[] dates = new int[1];
                dates[0] = curdate.Day;
                oTask.Triggers.Add(new MonthlyTrigger(shour, sminute,dates));
            }
            else if (type == "minute")
            {
                // Starts at the chosen time and repeats every minute for 1440 minutes, which
                // covers the whole day.
                DailyTrigger dt = new DailyTrigger(shour, sminute);
                dt.DurationMinutes = 1440;
                dt.IntervalMinutes = 1;
                oTask.Triggers.Add(dt);

            }
            else if (type == "hour")
            {
                // Same 1440-minute daily window, repeating every 60 minutes, so 24 runs a day.
                DailyTrigger dt = new DailyTrigger(shour, sminute);
                dt.DurationMinutes = 1440;
                dt.IntervalMinutes = 60;
                oTask.Triggers.Add(dt);
            }


            // Reached for every type except none; a type matching no branch is saved with no
            // trigger.
            oTask.Save();
            Response.Write("<script>alert('Schedule Updated');</script>");

            oTask.Close();
            sts.Dispose();
        }


    }

    /// <summary>
    /// Starts indexing at once through a TabulaDX_&lt;id&gt;_NOW task, replacing any previous task
    /// of that name.
    /// </summary>
    private void runNow()
    {
        ScheduledTasks sts = new ScheduledTasks();
        Task oTask;


        try
        {

            sts.DeleteTask("TabulaDX_" + collectionid + "_NOW");

            oTask = sts.CreateTask("TabulaDX_" + collectionid + "_NOW");

        }
        catch (System.ArgumentException)
        {
            Response.Write("Task name already exists");
            return;
        }

        oTask.ApplicationName=tabuladxEXE;
		oTask.Parameters="/id=" + idArgument + " /op=index";
		oTask.Comment = "Tabula DX indexing for Collection " + collectionid;

        if (indexUsername != "") oTask.SetAccountInformation(indexUsername, indexUserPassword);

        // The single run-once trigger lies a minute in the past, so the start comes from Run below
        // rather than from the trigger.
        oTask.Triggers.Add(new RunOnceTrigger(DateTime.Now + TimeSpan.FromMinutes(-1)));

		oTask.Save();
		oTask.Run();

		oTask.Close();

        // Call IDisposable.Dispose to free resources used internally by the class.
        sts.Dispose();


        Response.Write("<script>alert('Index Collection Initiated');</script>");

		
	}
    /// <summary>
    /// Works like runNow but passes /op=clear. Both use the TabulaDX_&lt;id&gt;_NOW name, so each
    /// replaces the other's task.
    /// </summary>
    private void clearNow()
    {
        ScheduledTasks sts = new ScheduledTasks();
        Task oTask;


        try
        {

            sts.DeleteTask("TabulaDX_" + collectionid + "_NOW");

            oTask = sts.CreateTask("TabulaDX_" + collectionid + "_NOW");

        }
        catch (System.ArgumentException)
        {
            Response.Write("Task name already exists");
            return;
        }

        oTask.ApplicationName=tabuladxEXE;
		oTask.Parameters="/id=" + idArgument + " /op=clear";
		oTask.Comment = "Tabula DX Clearing Collection " + collectionid;

        if (indexUsername != "") oTask.SetAccountInformation(indexUsername, indexUserPassword);

        oTask.Triggers.Add(new RunOnceTrigger(DateTime.Now + TimeSpan.FromMinutes(-1)));

		oTask.Save();
		oTask.Run();

		oTask.Close();


        // Call IDisposable.Dispose to free resources used internally by the class.
        sts.Dispose();
        Response.Write("<script>alert('Clear Collection Initiated');</script>");
	}

    /// <summary>
    /// Prepares a TabulaDX_&lt;id&gt;_NOW2 index task under a fixed account that starts two minutes
    /// after creation; unlike runNow, it is saved but not run.
    /// </summary>
    private void addIndexTask()
    {

        ScheduledTasks sts = new ScheduledTasks();
        Task oTask;


        try
        {

            sts.DeleteTask("TabulaDX_" + collectionid + "_NOW2");

            oTask = sts.CreateTask("TabulaDX_" + collectionid + "_NOW2");

        }
        catch (System.ArgumentException)
        {
            Response.Write("Task name already exists");
            return;
        }

        oTask.ApplicationName = tabuladxEXE;
        oTask.Parameters = "/id=" + idArgument + " /op=index";
        oTask.Comment = "Tabula DX indexing for Collection " + collectionid;
        oTask.SetAccountInformation("INDEX_USER_PLACEHOLDER", "INDEX_PASSWORD_PLACEHOLDER");

        oTask.Triggers.Add(new RunOnceTrigger(DateTime.Now + TimeSpan.FromMinutes(2)));

        oTask.Save();
        oTask.Close();


        // Call IDisposable.Dispose to free resources used internally by the class.
        sts.Dispose();

    }

}
