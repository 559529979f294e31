<?xml version="1.0" encoding="utf-8"?>
<!--
  Turns the XML that IAdgObject.WriteXml writes for a file with one member's data into delimited
  text: one line per record, the field values in the order of the record format's fields.
  Numeric values go through urn:decimal-format, which writes the chosen decimal point; text values
  are put between textDelim, with a textDelim inside the value doubled. Each record is counted once
  through urn:line-counter. With doFieldNamesLine, a first line holds the field names of the first
  record format; with trailingDelim, each line ends with a field delimiter.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:dec="urn:decimal-format"
    xmlns:lc="urn:line-counter"
    xmlns:file="http://schema.cyrivo.com/DataGate/File"
    xmlns:mbr="http://schema.cyrivo.com/DataGate/Member"
    xmlns:fd="http://schema.cyrivo.com/DataGate/FileDef"
    xmlns:fmt="http://schema.cyrivo.com/DataGate/Format"
    xmlns:fld="http://schema.cyrivo.com/DataGate/Field"
    xmlns:fta="http://schema.cyrivo.com/DataGate/FieldTypeAttr"
    exclude-result-prefixes="dec lc file mbr fd fmt fld fta">

  <xsl:output method="text" encoding="utf-8" />

  <xsl:param name="fieldDelim" select="','" />
  <xsl:param name="textDelim" select="'&quot;'" />
  <xsl:param name="doFieldNamesLine" select="false()" />
  <xsl:param name="trailingDelim" select="false()" />

  <!-- The record formats of the file; a record element is named after its format, or fmtN for
       the (N+1)th of them. -->
  <xsl:variable name="formats" select="/file:file/file:fileDefDoc/fd:fileDef/fmt:format" />

  <xsl:template match="/">
    <xsl:if test="$doFieldNamesLine">
      <xsl:for-each select="$formats[1]/fmt:fields/fld:field">
        <xsl:call-template name="text">
          <xsl:with-param name="value" select="string(fta:fieldAttr/@name)" />
        </xsl:call-template>
        <xsl:call-template name="delimiter" />
      </xsl:for-each>
      <xsl:text>&#10;</xsl:text>
    </xsl:if>
    <xsl:apply-templates select="file:file/mbr:member/mbr:data/*" />
  </xsl:template>

  <xsl:template match="mbr:data/*">
    <xsl:variable name="record" select="." />
    <xsl:variable name="format" select="$formats[@name = local-name($record)] | $formats[position() = number(substring(local-name($record), 4)) + 1]" />
    <xsl:value-of select="lc:ProduceAndCountValue($record)" />
    <xsl:for-each select="$format/fmt:fields/fld:field">
      <xsl:variable name="attrName" select="concat('f', position() - 1)" />
      <xsl:variable name="value" select="$record/@*[local-name() = $attrName]" />
      <xsl:variable name="type" select="local-name(fta:fieldAttr/fta:fieldType/*[1])" />
      <xsl:if test="$value">
        <xsl:choose>
          <xsl:when test="$type = 'packedField' or $type = 'zonedField' or $type = 'binaryField' or $type = 'integerField'">
            <xsl:value-of select="dec:FormatDecimal($value)" />
          </xsl:when>
          <xsl:when test="$type = 'floatField' or $type = 'booleanField'">
            <xsl:value-of select="$value" />
          </xsl:when>
          <xsl:otherwise>
            <xsl:call-template name="text">
              <xsl:with-param name="value" select="string($value)" />
            </xsl:call-template>
          </xsl:otherwise>
        </xsl:choose>
      </xsl:if>
      <xsl:call-template name="delimiter" />
    </xsl:for-each>
    <xsl:text>&#10;</xsl:text>
  </xsl:template>

  <!-- The field delimiter after a value: after the last value only with trailingDelim. -->
  <xsl:template name="delimiter">
    <xsl:if test="position() != last() or $trailingDelim">
      <xsl:value-of select="$fieldDelim" />
    </xsl:if>
  </xsl:template>

  <xsl:template name="text">
    <xsl:param name="value" />
    <xsl:value-of select="$textDelim" />
    <xsl:call-template name="double-delimiter">
      <xsl:with-param name="value" select="$value" />
    </xsl:call-template>
    <xsl:value-of select="$textDelim" />
  </xsl:template>

  <!-- Writes the value with every textDelim in it doubled. -->
  <xsl:template name="double-delimiter">
    <xsl:param name="value" />
    <xsl:choose>
      <xsl:when test="$textDelim != '' and contains($value, $textDelim)">
        <xsl:value-of select="concat(substring-before($value, $textDelim), $textDelim, $textDelim)" />
        <xsl:call-template name="double-delimiter">
          <xsl:with-param name="value" select="substring-after($value, $textDelim)" />
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$value" />
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
