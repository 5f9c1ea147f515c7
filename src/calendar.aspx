<%@ Page Language="C#" Inherits="calendar" %>
<!DOCTYPE html>
<html>
<head><title>Pick a date</title></head>
<body>
<input type="date" id="pick" />
<button onclick="var d = document.getElementById('pick').value; if (d) { opener.document.getElementsByName('scheduledate')[0].value = d; window.close(); }">OK</button>
</body>
</html>
