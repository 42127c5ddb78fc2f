<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/Query">
    <html>
      <body>
        <h3>Workflow <xsl:value-of select="@WorkflowName" />, KeyId <xsl:value-of select="@KeyId" /> (<xsl:value-of select="@TotalExecutionTime" />)</h3>
        <table border="1">
          <tr><th>Order</th><th>Activity</th><th>Type</th><th>Receive</th><th>Operator</th><th>Status</th><th>Time</th></tr>
          <xsl:for-each select="Item">
            <tr>
              <td><xsl:value-of select="ExecutionOrder" /></td>
              <td><xsl:value-of select="ActivityName" /></td>
              <td><xsl:value-of select="ActivityType" /></td>
              <td><xsl:value-of select="ParentReceiveActivity" /></td>
              <td><xsl:value-of select="Operator" /></td>
              <td><xsl:value-of select="StatusDescription" /></td>
              <td><xsl:value-of select="ExecutionTime" /></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
