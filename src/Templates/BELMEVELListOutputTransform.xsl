<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:b="http://BELMEVELWorkflowServices">
  <xsl:output method="html" />
  <xsl:template match="/">
    <html>
      <body>
        <h3>BELMEVEL Workflow Services</h3>
        <p>Error: <xsl:value-of select="//b:IsError" /></p>
        <pre><xsl:value-of select="//b:Message" /></pre>
        <ul>
          <xsl:for-each select="//b:ListOutput/*">
            <li><xsl:value-of select="." /></li>
          </xsl:for-each>
        </ul>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
