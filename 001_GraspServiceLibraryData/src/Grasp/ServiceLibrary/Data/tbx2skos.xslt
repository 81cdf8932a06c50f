<?xml version="1.0" encoding="UTF-8"?>
<!-- TBX (martif) to SKOS in RDF/XML. Parameter schemaName: the TBX file's name. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#"
    xmlns:skos="http://www.w3.org/2004/02/skos/core#">
  <xsl:output method="xml" indent="yes" encoding="UTF-8"/>

  <xsl:param name="schemaName" select="'tbx'"/>
  <xsl:variable name="scheme" select="concat('urn:tbx:', translate($schemaName, ' ', '_'))"/>
  <xsl:variable name="defaultLang" select="/martif/@xml:lang"/>
  <xsl:key name="entry" match="termEntry" use="@id"/>

  <xsl:template match="/">
    <rdf:RDF>
      <skos:ConceptScheme rdf:about="{$scheme}">
        <skos:prefLabel><xsl:value-of select="$schemaName"/></skos:prefLabel>
      </skos:ConceptScheme>
      <xsl:apply-templates select="martif/text/body/termEntry"/>
    </rdf:RDF>
  </xsl:template>

  <xsl:template match="termEntry">
    <xsl:variable name="id">
      <xsl:value-of select="@id"/>
      <xsl:if test="not(@id)"><xsl:value-of select="generate-id()"/></xsl:if>
    </xsl:variable>
    <skos:Concept rdf:about="{$scheme}:{$id}">
      <skos:inScheme rdf:resource="{$scheme}"/>
      <xsl:apply-templates select="langSet"/>
      <xsl:for-each select="descrip[@type='definition'] | descripGrp/descrip[@type='definition']">
        <skos:definition xml:lang="{$defaultLang}"><xsl:value-of select="normalize-space(.)"/></skos:definition>
      </xsl:for-each>
      <xsl:apply-templates mode="relation" select=".//descrip[key('entry', @target)] | .//ref[key('entry', @target)]"/>
    </skos:Concept>
  </xsl:template>

  <xsl:template match="langSet">
    <xsl:variable name="lang" select="(/martif/@xml:lang | @xml:lang)[last()]"/>
    <xsl:variable name="terms" select="tig/term | ntig/termGrp/term"/>
    <xsl:variable name="preferred" select="$terms[../termNote[@type='administrativeStatus'] = 'preferredTerm-admn-sts']"/>
    <xsl:variable name="pref" select="$preferred[1] | $terms[not($preferred)][1]"/>
    <xsl:for-each select="$pref">
      <skos:prefLabel xml:lang="{$lang}"><xsl:value-of select="normalize-space(.)"/></skos:prefLabel>
    </xsl:for-each>
    <xsl:for-each select="$terms[generate-id() != generate-id($pref)]">
      <skos:altLabel xml:lang="{$lang}"><xsl:value-of select="normalize-space(.)"/></skos:altLabel>
    </xsl:for-each>
    <xsl:for-each select="descrip[@type='definition'] | descripGrp/descrip[@type='definition']">
      <skos:definition xml:lang="{$lang}"><xsl:value-of select="normalize-space(.)"/></skos:definition>
    </xsl:for-each>
  </xsl:template>

  <xsl:template mode="relation" match="*[contains(' broaderConceptGeneric broaderConceptPartitive superordinateConceptGeneric superordinateConceptPartitive ', concat(' ', @type, ' '))]">
    <skos:broader rdf:resource="{$scheme}:{@target}"/>
  </xsl:template>

  <xsl:template mode="relation" match="*[contains(' subordinateConceptGeneric subordinateConceptPartitive narrowerConceptGeneric narrowerConceptPartitive ', concat(' ', @type, ' '))]">
    <skos:narrower rdf:resource="{$scheme}:{@target}"/>
  </xsl:template>

  <xsl:template mode="relation" match="*[@type='relatedConcept' or @type='crossReference']">
    <skos:related rdf:resource="{$scheme}:{@target}"/>
  </xsl:template>

  <xsl:template mode="relation" match="*"/>
</xsl:stylesheet>
