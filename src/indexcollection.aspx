<%@ Page Language="C#" Inherits="indexcollection" %>
<body>
<h2>Index Collection <%= HttpUtility.HtmlEncode(collectionid) %></h2>
<form method="post" action="indexcollection.aspx">
<input type="hidden" name="collectionid" value="<%= HttpUtility.HtmlAttributeEncode(collectionid) %>" />
<button type="submit" name="indexaction" value="indexnow">Index Now</button>
<button type="submit" name="indexaction" value="clearnow">Clear Now</button>
<h3>Schedule</h3>
<select name="scheduletype">
<% foreach (string t in new string[] { "none", "once", "daily", "weekly", "monthly", "minute", "hour" }) { %>
<option value="<%= t %>" <%= t == scheduletype ? "selected" : "" %>><%= t %></option>
<% } %>
</select>
Date <input type="text" name="scheduledate" value="<%= HttpUtility.HtmlAttributeEncode(scheduledate) %>" />
<a href="#" onclick="window.open('calendar.aspx', 'calendar', 'width=320,height=200'); return false;">Pick a date</a>
Time <input type="text" name="hour" size="2" value="<%= HttpUtility.HtmlAttributeEncode(schedulehour) %>" />:<input type="text" name="minute" size="2" value="<%= HttpUtility.HtmlAttributeEncode(scheduleminute) %>" />
<select name="ampm">
<option <%= scheduleampm == "AM" ? "selected" : "" %>>AM</option>
<option <%= scheduleampm == "PM" ? "selected" : "" %>>PM</option>
</select>
<button type="submit" name="indexaction" value="save">Save Schedule</button>
</form>
<p><a target="_parent" href="main.aspx?mode=editcollection&amp;collectionid=<%= HttpUtility.UrlEncode(collectionid) %>">Back to the collection</a></p>
</body>
</html>
