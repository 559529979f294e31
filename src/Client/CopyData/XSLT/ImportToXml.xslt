<?xml version="1.0" encoding="utf-8"?>
<!--
  Turns an XML file of member data into the csv layout that Import reads: a csv element holding
  one fmt0 element per record, with the field values in the attributes f0, f1, ... by the position
  of the field. It reads what ExportToXml.xslt writes (a member element holding one element per
  record, each holding one element per field, in field order; null="true" marks a field with no
  value; a schema element is passed over), and also the XML that IAdgObject.WriteXml writes for a
  file or member (data elements holding records with f0, f1, ... attributes).
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:mbr="http://schema.cyrivo.com/DataGate/Member"
    exclude-result-prefixes="mbr">

  <xsl:output method="xml" encoding="utf-8" indent="no" />

  <xsl:template match="/">
    <csv member="{*/@name}">
      <xsl:choose>
        <xsl:when test="//mbr:data">
          <xsl:apply-templates select="//mbr:data/*" />
        </xsl:when>
        <xsl:otherwise>
          <xsl:apply-templates select="*/*[local-name() != 'schema' or namespace-uri() != '']" mode="record" />
        </xsl:otherwise>
      </xsl:choose>
    </csv>
  </xsl:template>

  <!-- A record as IAdgObject.WriteXml writes it already holds its values by position. -->
  <xsl:template match="mbr:data/*">
    <fmt0>
      <xsl:copy-of select="@*" />
    </fmt0>
  </xsl:template>

  <xsl:template match="*" mode="record">
    <fmt0>
      <xsl:for-each select="*">
        <xsl:if test="not(@null = 'true')">
          <xsl:attribute name="{concat('f', position() - 1)}">
            <xsl:value-of select="." />
          </xsl:attribute>
        </xsl:if>
      </xsl:for-each>
    </fmt0>
  </xsl:template>
</xsl:stylesheet>
