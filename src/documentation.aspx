<%@ Page Language="C#" Inherits="documentation" %>
<!DOCTYPE html>
<html>
<head><title>Documentation</title><link rel="stylesheet" type="text/css" href="style.css" /></head>
<body>
<h2>Documentation</h2>
<h3>Make a collection</h3>
<p>New Collection makes a collection with its own index, thumbnail and log folders. It shows under Collections.</p>
<h3>Set it up</h3>
<p>Click the collection's name to edit it. Enter the folders that hold the documents, one a line, and the file pattern (*.pdf).
Choose what is indexed besides the text: document information, bookmarks, annotations and XMP fields, each XMP field as
<i>namespace-uri:field,indexname</i>. Update saves the settings; a folder that does not exist is refused.</p>
<h3>Index it</h3>
<p>Index on the collection's page starts the indexer at once (Index Now) or saves a schedule for it. Clear Now empties the
index. The indexer also runs from the command line: <code>mono bin/tabuladx.exe /id=N /op=index</code> (or clear, optimize).
Each run writes a log that the Last Log link on Collections shows.</p>
<h3>Search it</h3>
<p>The Search link opens the collection's search page. Words are found in the text; <i>title:</i>, <i>bookmarks:</i>,
<i>annotations:</i> and the XMP index names search those fields.</p>
</body>
</html>
