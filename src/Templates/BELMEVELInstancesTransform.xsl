<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/Query">
    <html>
      <body>
        <h3>Instances of workflow <xsl:value-of select="@WorkflowName" /></h3>
        <table border="1">
          <tr>
            <xsl:for-each select="ColumnsReturned/Column"><th><xsl:value-of select="." /></th></xsl:for-each>
          </tr>
          <xsl:for-each select="WorkflowInstance">
            <xsl:variable name="Row" select="." />
            <tr>
              <xsl:for-each select="/Query/ColumnsReturned/Column">
                <xsl:variable name="Name" select="string(.)" />
                <td><xsl:value-of select="$Row/*[local-name() = $Name]" /></td>
              </xsl:for-each>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
