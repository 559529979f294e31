<?xml version="1.0" encoding="utf-8"?>
<!--
  Turns the XML that IAdgObject.WriteXml writes for a file with one member's data into a plain
  XML document of that member: one element per record, named after its record format, holding one
  element per field, named after the field, in the order of the format's fields. A field with no
  value is written as an empty element with null="true". Names that are not valid XML names are
  encoded through urn:DbXmlNameConverter. With withSchema, the file definition comes first, in a
  schema element. ImportToXml.xslt reads this document back.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:dbx="urn:DbXmlNameConverter"
    xmlns:file="http://schema.cyrivo.com/DataGate/File"
    xmlns:mbr="http://schema.cyrivo.com/DataGate/Member"
    xmlns:fd="http://schema.cyrivo.com/DataGate/FileDef"
    xmlns:fmt="http://schema.cyrivo.com/DataGate/Format"
    xmlns:fld="http://schema.cyrivo.com/DataGate/Field"
    xmlns:fta="http://schema.cyrivo.com/DataGate/FieldTypeAttr"
    exclude-result-prefixes="dbx file mbr fd fmt fld fta">

  <xsl:output method="xml" encoding="utf-8" indent="yes" />

  <xsl:param name="withSchema" select="false()" />

  <!-- The record formats of the file; a record element is named after its format, or fmtN for
       the (N+1)th of them. -->
  <xsl:variable name="formats" select="/file:file/file:fileDefDoc/fd:fileDef/fmt:format" />

  <xsl:template match="/">
    <xsl:apply-templates select="file:file/mbr:member" />
  </xsl:template>

  <xsl:template match="mbr:member">
    <member file="{../@name}" name="{@name}">
      <xsl:if test="$withSchema">
        <schema>
          <xsl:copy-of select="../file:fileDefDoc/fd:fileDef" />
        </schema>
      </xsl:if>
      <xsl:apply-templates select="mbr:data/*" />
    </member>
  </xsl:template>

  <xsl:template match="mbr:data/*">
    <xsl:variable name="record" select="." />
    <xsl:variable name="format" select="$formats[@name = local-name($record)] | $formats[position() = number(substring(local-name($record), 4)) + 1]" />
    <xsl:element name="{dbx:Encode($record, string($format/@name))}">
      <xsl:for-each select="$format/fmt:fields/fld:field">
        <xsl:variable name="attrName" select="concat('f', position() - 1)" />
        <xsl:variable name="value" select="$record/@*[local-name() = $attrName]" />
        <xsl:element name="{dbx:Encode($record, string(fta:fieldAttr/@name))}">
          <xsl:choose>
            <xsl:when test="$value">
              <xsl:value-of select="$value" />
            </xsl:when>
            <xsl:otherwise>
              <xsl:attribute name="null">true</xsl:attribute>
            </xsl:otherwise>
          </xsl:choose>
        </xsl:element>
      </xsl:for-each>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>
