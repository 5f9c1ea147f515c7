<%@ Page Language="C#" Inherits="editcollection" %>
<body>
<h2>Collection <%= HttpUtility.HtmlEncode(collectionid) %></h2>
<p><a href="indexcollection.aspx?collectionid=<%= HttpUtility.UrlEncode(collectionid) %>">Index</a> |
<a target="_blank" href="search.aspx?collectionid=<%= HttpUtility.UrlEncode(collectionid) %>">Search</a></p>
<form method="post" action="editcollection.aspx?collectionid=<%= HttpUtility.UrlEncode(collectionid) %>">
<input type="hidden" name="collectionid" value="<%= HttpUtility.HtmlAttributeEncode(collectionid) %>" />
<table>
<tr><td>Name</td><td><input type="text" name="collectionName" size="60" value="<%= HttpUtility.HtmlAttributeEncode(collectionName) %>" /></td></tr>
<tr><td>Description</td><td><input type="text" name="collectionDescription" size="60" value="<%= HttpUtility.HtmlAttributeEncode(collectionDescription) %>" /></td></tr>
<tr><td>Folder Paths (one a line)</td><td><textarea name="folderPaths" rows="4" cols="60"><%= HttpUtility.HtmlEncode(folderPaths) %></textarea></td></tr>
<tr><td>File Pattern</td><td><input type="text" name="filePattern" value="<%= HttpUtility.HtmlAttributeEncode(filePattern) %>" /></td></tr>
<tr><td>Index Folder</td><td><input type="text" name="indexFolder" size="60" value="<%= HttpUtility.HtmlAttributeEncode(indexFolder) %>" /></td></tr>
<tr><td>Index Batch Size</td><td><input type="text" name="indexBatchSize" value="<%= HttpUtility.HtmlAttributeEncode(indexBatchSize) %>" /></td></tr>
<tr><td>Results Per Page</td><td><input type="text" name="resultsPerPage" value="<%= HttpUtility.HtmlAttributeEncode(resultsPerPage) %>" /></td></tr>
<tr><td>XSL File</td><td><input type="text" name="XSLFile" value="<%= HttpUtility.HtmlAttributeEncode(XSLFile) %>" /></td></tr>
<tr><td>Thumbnail Folder</td><td><input type="text" name="thumbnailFolder" size="60" value="<%= HttpUtility.HtmlAttributeEncode(thumbnailFolder) %>" /></td></tr>
<tr><td>Index Log File</td><td><input type="text" name="indexLogFile" value="<%= HttpUtility.HtmlAttributeEncode(indexLogFile) %>" /></td></tr>
<tr><td>XMP Fields (uri:field,indexname, one a line)</td><td><textarea name="XMPFields" rows="3" cols="60"><%= HttpUtility.HtmlEncode(XMPFields) %></textarea></td></tr>
<tr><td>Options</td><td>
<label><input type="checkbox" name="alwaysOptimize" <%= alwaysOptimize %> /> Always Optimize</label>
<label><input type="checkbox" name="checkDeleted" <%= checkDeleted %> /> Check Deleted</label>
<label><input type="checkbox" name="thumbnails" <%= thumbnails %> /> Thumbnails</label>
<label><input type="checkbox" name="indexLogging" <%= indexLogging %> /> Index Logging</label><br />
<label><input type="checkbox" name="indexDocInfo" <%= indexDocInfo %> /> Document Info</label>
<label><input type="checkbox" name="indexBookmarks" <%= indexBookmarks %> /> Bookmarks</label>
<label><input type="checkbox" name="indexXMP" <%= indexXMP %> /> XMP</label>
<label><input type="checkbox" name="indexAnnotations" <%= indexAnnotations %> /> Annotations</label>
</td></tr>
</table>
<input type="submit" name="collectionupdate" value="Update" />
<input type="submit" name="collectiondelete" value="Delete" onclick="return confirm('Delete this collection?');" />
</form>
</body>
</html>
