<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the XML of search.aspx into the search page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />
  <xsl:template match="/searchresults">
    <html>
      <head><title>Search</title></head>
      <body>
        <form method="get" action="search.aspx">
          <input type="hidden" name="collectionid" value="{search/collectionid}" />
          <input type="text" name="query" size="50" value="{search/query}" />
          <input type="submit" value="Search" />
        </form>
        <p><xsl:value-of select="search/collectiondescription" /></p>
        <xsl:if test="searchstatus = 'error'">
          <p><b><xsl:value-of select="message" /></b></p>
        </xsl:if>
        <xsl:if test="searchstatus = 'success'">
          <p>Results <xsl:value-of select="search/resultstart" /> - <xsl:value-of select="search/resultend" /> of <xsl:value-of select="hits" /></p>
          <xsl:for-each select="results/result">
            <div>
              <xsl:if test="thumbnailpath != ''">
                <img src="render.aspx?img={thumbnailpath}" align="left" />
              </xsl:if>
              <p>
                <a href="render.aspx?doc={path}"><xsl:value-of select="title" /></a>
                (<xsl:value-of select="pages" /> pages)<br />
                <xsl:copy-of select="highlight/node()" />
              </p>
              <br clear="all" />
            </div>
          </xsl:for-each>
          <xsl:if test="search/resultend &lt; hits">
            <form method="get" action="search.aspx">
              <input type="hidden" name="collectionid" value="{search/collectionid}" />
              <input type="hidden" name="query" value="{search/query}" />
              <input type="hidden" name="resultstart" value="{search/resultend + 1}" />
              <input type="submit" value="Next" />
            </form>
          </xsl:if>
        </xsl:if>
        <xsl:if test="searchstatus = 'nomoreresults' or (searchstatus = 'success' and hits = 0)">
          <p>No documents found.</p>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
