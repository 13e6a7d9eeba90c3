/* Stand-in for the native register core (libGeoInfoVIntegraCore.so) that src/ calls through DllImport.
   The register is an SQLite database in memory, loaded from the SQL file that the connect string names
   (stubs/register.sql); every value is bound as a parameter, and table and field names are checked
   against the register's schema before they are quoted into SQL. Every block, string and file name
   handed back is malloc'd, as Mono frees them with free. iIdx (the connection type) and the printer
   name are not used: the connection is pDB, and nothing is printed.

   Where the callers leave a choice, the plainest reading is taken:
   - WebGetDataIntegra: filterMetaData names the table in an element TABLE and the fields to return,
     comma-separated, in an element FIELDS (none: every field). Each filterInData record is a set of
     field = value conditions that must all hold, and a row is returned when any record holds (no
     records: every row). The answer is the '<' idx ... '>' idx stream that
     IntegraFilterRecord.GetFilterArray reads, a value over 127 characters split into fragments under
     one name; iOutSize counts structs, iOutRecSize records.
   - WebIntegraDataExt: csCode is the register table of the object's kind (parcels for a parcel).
     Without DescArr csIdentifier is matched against the field id; with DescArr its '.'-separated parts
     are matched in order against the fields that DescArr names. AddDataArr items are further
     field = value conditions. One match: iStatus 1, its fields as name/value and its boundary points
     (table points, by its id); none, or several: iStatus 0 and no data.
   - Reports are written into the export path under a name of their own: exportWRG and
     GroundClassReport as a ZIP archive holding one text document, rciwnRaport as a CSV file. Owners
     are filtered by surname (the owners list) and by subject; the public extract (iType 1) leaves out
     their identifiers. */
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <zip.h>
#include "GeoInfoVIntegraCore.h"

#define COPY(dst, src) snprintf((dst), sizeof(dst), "%s", (src) ? (const char *) (src) : "")
#define PUSH(arr, n) ((arr) = realloc((arr), ((n) + 1) * sizeof *(arr)), memset(&(arr)[n], 0, sizeof *(arr)), &(arr)[(n)++])
#define FRAGMENT 127

/* One field of a filter stream, its fragments joined. */
typedef struct { int iRec; char csName[64]; char *csValue; } Field;

static int Fail(IOSRFullErrorDataStc *ErrInfo, int iRetCode, const char *csFormat, ...)
{
  va_list args;
  va_start(args, csFormat);
  ErrInfo->m_iRetCode = iRetCode;
  vsnprintf(ErrInfo->m_csMessage, sizeof(ErrInfo->m_csMessage), csFormat, args);
  ErrInfo->m_csStack[0] = 0;
  va_end(args);
  return iRetCode;
}

static int Ok(IOSRFullErrorDataStc *ErrInfo)
{
  return Fail(ErrInfo, 0, "%s", "");
}

static const char *Col(sqlite3_stmt *pStmt, int i)
{
  const unsigned char *p = sqlite3_column_text(pStmt, i);
  return p ? (const char *) p : "";
}

/* A table (csColumn NULL) or a table's field that the register knows. */
static int Known(sqlite3 *pDB, const char *csTable, const char *csColumn)
{
  return csTable && sqlite3_table_column_metadata(pDB, NULL, csTable, csColumn, NULL, NULL, NULL, NULL, NULL) == SQLITE_OK;
}

static void AddIn(sqlite3_str *Sql, const char *csColumn, int iNo)
{
  sqlite3_str_appendf(Sql, " AND %s IN (", csColumn);
  for (int i = 0; i < iNo; i++)
    sqlite3_str_appendall(Sql, i ? ",?" : "?");
  sqlite3_str_appendall(Sql, ")");
}

static sqlite3_stmt *Prepare(sqlite3 *pDB, sqlite3_str *Sql, IOSRFullErrorDataStc *ErrInfo)
{
  char *csSql = sqlite3_str_finish(Sql);
  sqlite3_stmt *pStmt = NULL;
  if (sqlite3_prepare_v2(pDB, csSql, -1, &pStmt, NULL) != SQLITE_OK)
    Fail(ErrInfo, 1, "%s", sqlite3_errmsg(pDB));
  sqlite3_free(csSql);
  return pStmt;
}

/* A query with one text parameter; NULL (no rows to step) when it fails. */
static sqlite3_stmt *Query(sqlite3 *pDB, const char *csSql, const char *csValue)
{
  sqlite3_stmt *pStmt = NULL;
  sqlite3_prepare_v2(pDB, csSql, -1, &pStmt, NULL);
  sqlite3_bind_text(pStmt, 1, csValue, -1, SQLITE_TRANSIENT);
  return pStmt;
}

static void BindInts(sqlite3_stmt *pStmt, int *iParam, const int *pValues, int iNo)
{
  for (int i = 0; i < iNo; i++)
    sqlite3_bind_int(pStmt, (*iParam)++, pValues[i]);
}

static void BindValues(sqlite3_stmt *pStmt, int *iParam, const EdiValueStc *pValues, int iNo)
{
  for (int i = 0; i < iNo; i++)
    sqlite3_bind_text(pStmt, (*iParam)++, pValues[i].m_csValue, -1, SQLITE_TRANSIENT);
}

static int InList(const char *csValue, const EdiValueStc *pValues, int iNo)
{
  for (int i = 0; i < iNo; i++)
    if (strcmp(csValue, pValues[i].m_csValue) == 0)
      return 1;
  return 0;
}

static void AddAttr(EdiNetAttributeStc **pArr, int *iNo, const char *csName, const char *csValue)
{
  EdiNetAttributeStc *pAttr = PUSH(*pArr, *iNo);
  pAttr->m_iSize = sizeof(EdiNetAttributeStc);
  COPY(pAttr->m_csName, csName);
  COPY(pAttr->m_csValue, csValue);
}

/* Adds a value as fragments of at most 127 characters (UTF-8 sequences kept whole) under one name. */
static void AddAttrSplit(EdiNetAttributeStc **pArr, int *iNo, const char *csName, const char *csValue)
{
  do
  {
    const char *p = csValue;
    for (int iChars = 0; *p && iChars < FRAGMENT; iChars++)
      for (p++; (*p & 0xC0) == 0x80; p++)
        ;
    AddAttr(pArr, iNo, csName, "");
    snprintf((*pArr)[*iNo - 1].m_csValue, sizeof((*pArr)[0].m_csValue), "%.*s", (int) (p - csValue), csValue);
    csValue = p;
  } while (*csValue);
}

/* Reads a '<' idx ... '>' idx stream into its fields, joining the fragments of each value. */
static Field *Join(const EdiNetAttributeStc *pArr, int iSize, int *iNoFields)
{
  Field *pFields = NULL;
  int iRec = -1;
  *iNoFields = 0;
  for (int i = 0; i < iSize; i++)
  {
    const char *csName = pArr[i].m_csName;
    if (strcmp(csName, "<") == 0)
      iRec = atoi(pArr[i].m_csValue);
    else if (strcmp(csName, ">") == 0)
      continue;
    else if (i > 0 && strcmp(csName, pArr[i - 1].m_csName) == 0)
    {
      Field *pLast = &pFields[*iNoFields - 1];
      pLast->csValue = realloc(pLast->csValue, strlen(pLast->csValue) + strlen(pArr[i].m_csValue) + 1);
      strcat(pLast->csValue, pArr[i].m_csValue);
    }
    else
    {
      Field *pField = PUSH(pFields, *iNoFields);
      pField->iRec = iRec;
      COPY(pField->csName, csName);
      pField->csValue = strdup(pArr[i].m_csValue);
    }
  }
  return pFields;
}

static void FreeFields(Field *pFields, int iNoFields)
{
  for (int i = 0; i < iNoFields; i++)
    free(pFields[i].csValue);
  free(pFields);
}

int WebIntegraConnect(const char *csConnect, sqlite3 **pDB, IOSRFullErrorDataStc *ErrInfo)
{
  *pDB = NULL;
  FILE *pFile = fopen(csConnect, "rb");
  if (pFile == NULL)
    return Fail(ErrInfo, 1, "Nie można otworzyć rejestru '%s': %s", csConnect, strerror(errno));
  fseek(pFile, 0, SEEK_END);
  long iLen = ftell(pFile);
  char *csSql = calloc(iLen + 1, 1);
  rewind(pFile);
  fread(csSql, 1, iLen, pFile);
  fclose(pFile);

  char *csError = NULL;
  sqlite3_open(":memory:", pDB);
  if (sqlite3_exec(*pDB, csSql, NULL, NULL, &csError) != SQLITE_OK)
  {
    Fail(ErrInfo, 1, "Błąd w rejestrze '%s': %s", csConnect, csError);
    sqlite3_free(csError);
    sqlite3_close(*pDB);
    *pDB = NULL;
  }
  else
    Ok(ErrInfo);
  free(csSql);
  return ErrInfo->m_iRetCode;
}

void WebIntegraDisconnect(sqlite3 *pDB)
{
  sqlite3_close(pDB);
}

/* The owners of a parcel, only those of the listed subjects and surnames when any are listed. */
static sqlite3_stmt *OwnersQuery(sqlite3 *pDB, const char *csParcel, const int *pSubjects, int iNoSubjects,
                                 const EdiValueStc *pNames, int iNoNames, IOSRFullErrorDataStc *ErrInfo)
{
  sqlite3_str *Sql = sqlite3_str_new(pDB);
  sqlite3_str_appendall(Sql, "SELECT surname, first_name, identifier FROM owners WHERE parcel = ?");
  if (iNoSubjects > 0)
    AddIn(Sql, "subject", iNoSubjects);
  if (iNoNames > 0)
    AddIn(Sql, "surname", iNoNames);
  sqlite3_str_appendall(Sql, " ORDER BY id");
  sqlite3_stmt *pStmt = Prepare(pDB, Sql, ErrInfo);
  int iParam = 1;
  sqlite3_bind_text(pStmt, iParam++, csParcel, -1, SQLITE_TRANSIENT);
  BindInts(pStmt, &iParam, pSubjects, iNoSubjects);
  BindValues(pStmt, &iParam, pNames, iNoNames);
  return pStmt;
}

int WebIntegraGetOwners(int iIdx, sqlite3 *pDB, const char *Id, const int *pSubjects, int iNoSubject,
                        EdiNetAttributeStc **pOwnersArr, int *iSize, IOSRFullErrorDataStc *ErrInfo)
{
  *pOwnersArr = NULL;
  *iSize = 0;
  sqlite3_stmt *pStmt = OwnersQuery(pDB, Id, pSubjects, iNoSubject, NULL, 0, ErrInfo);
  if (pStmt == NULL)
    return ErrInfo->m_iRetCode;
  while (sqlite3_step(pStmt) == SQLITE_ROW)
  {
    AddAttr(pOwnersArr, iSize, "surname", Col(pStmt, 0));
    AddAttr(pOwnersArr, iSize, "first_name", Col(pStmt, 1));
    AddAttr(pOwnersArr, iSize, "identifier", Col(pStmt, 2));
  }
  sqlite3_finalize(pStmt);
  return Ok(ErrInfo);
}

int WebIntegraGetSubjects(int iIdx, sqlite3 *pDB, EdiSubjectStc **pSubjects, int *iSize, IOSRFullErrorDataStc *ErrInfo)
{
  sqlite3_stmt *pStmt = Query(pDB, "SELECT id, name FROM subjects ORDER BY id", NULL);
  *pSubjects = NULL;
  *iSize = 0;
  while (sqlite3_step(pStmt) == SQLITE_ROW)
  {
    EdiSubjectStc *pSubject = PUSH(*pSubjects, *iSize);
    pSubject->m_iId = sqlite3_column_int(pStmt, 0);
    COPY(pSubject->m_csName, Col(pStmt, 1));
  }
  sqlite3_finalize(pStmt);
  return Ok(ErrInfo);
}

/* One GetClauseParamStc; its clause array is a block of its own, as the caller frees the outer
   struct before it reads the array. */
int WebGetClause(int iIdx, sqlite3 *pDB, GetClauseParamStc **pClause, IOSRFullErrorDataStc *ErrInfo)
{
  sqlite3_stmt *pStmt = Query(pDB, "SELECT status, text FROM clauses ORDER BY id", NULL);
  GetClauseParamStc *pParam = calloc(1, sizeof(GetClauseParamStc));
  pParam->m_iSize = sizeof(GetClauseParamStc);
  while (sqlite3_step(pStmt) == SQLITE_ROW)
  {
    ClauseStc *pItem = PUSH(pParam->m_pClauseArr, pParam->m_iClauseNo);
    pItem->m_iSize = sizeof(ClauseStc);
    pItem->m_iStatus = sqlite3_column_int(pStmt, 0);
    COPY(pItem->m_csClause, Col(pStmt, 1));
  }
  sqlite3_finalize(pStmt);
  *pClause = pParam;
  return Ok(ErrInfo);
}

int WebGetDataIntegra(int iIdx, sqlite3 *pDB, const EdiNetAttributeStc *inData, int iInSize, int iInRecSize,
                      const EdiNetAttributeStc *metaData, int iMetaSize, int iMetaRecSize,
                      EdiNetAttributeStc **outData, int *iOutSize, int *iOutRecSize, IOSRFullErrorDataStc *ErrInfo)
{
  int iNoMeta, iNoIn, iParam = 1;
  Field *pMeta = Join(metaData, iMetaSize, &iNoMeta);
  Field *pIn = Join(inData, iInSize, &iNoIn);
  const char *csTable = NULL, *csFields = "";
  Ok(ErrInfo);
  *outData = NULL;
  *iOutSize = *iOutRecSize = 0;
  for (int i = 0; i < iNoMeta; i++)
  {
    if (strcmp(pMeta[i].csName, "TABLE") == 0)
      csTable = pMeta[i].csValue;
    else if (strcmp(pMeta[i].csName, "FIELDS") == 0)
      csFields = pMeta[i].csValue;
  }

  sqlite3_str *Sql = sqlite3_str_new(pDB);
  sqlite3_stmt *pStmt = NULL;
  char *csList = strdup(csFields), *csNext = csList, *csField;
  if (!Known(pDB, csTable, NULL))
    Fail(ErrInfo, 1, "Nieznana tabela '%s'", csTable ? csTable : "");
  sqlite3_str_appendall(Sql, "SELECT ");
  for (int i = 0; !ErrInfo->m_iRetCode && *csFields && (csField = strsep(&csNext, ",")) != NULL; i++)
  {
    if (!Known(pDB, csTable, csField))
      Fail(ErrInfo, 1, "Nieznane pole '%s' w tabeli '%s'", csField, csTable);
    sqlite3_str_appendf(Sql, i ? ", \"%w\"" : "\"%w\"", csField);
  }
  sqlite3_str_appendf(Sql, "%s FROM \"%w\"", *csFields ? "" : "*", csTable ? csTable : "");
  for (int r = 0; r < iInRecSize; r++)
  {
    sqlite3_str_appendall(Sql, r ? " OR (1" : " WHERE (1");
    for (int i = 0; i < iNoIn; i++)
    {
      if (pIn[i].iRec != r)
        continue;
      if (!ErrInfo->m_iRetCode && !Known(pDB, csTable, pIn[i].csName))
        Fail(ErrInfo, 1, "Nieznane pole '%s' w tabeli '%s'", pIn[i].csName, csTable);
      sqlite3_str_appendf(Sql, " AND \"%w\" = ?", pIn[i].csName);
    }
    sqlite3_str_appendall(Sql, ")");
  }
  sqlite3_str_appendall(Sql, " ORDER BY rowid");
  if (ErrInfo->m_iRetCode)
    sqlite3_free(sqlite3_str_finish(Sql));
  else
    pStmt = Prepare(pDB, Sql, ErrInfo);

  for (int r = 0; pStmt && r < iInRecSize; r++)
    for (int i = 0; i < iNoIn; i++)
      if (pIn[i].iRec == r)
        sqlite3_bind_text(pStmt, iParam++, pIn[i].csValue, -1, SQLITE_TRANSIENT);
  while (pStmt && sqlite3_step(pStmt) == SQLITE_ROW)
  {
    char csIdx[16];
    snprintf(csIdx, sizeof(csIdx), "%d", (*iOutRecSize)++);
    AddAttr(outData, iOutSize, "<", csIdx);
    for (int i = 0; i < sqlite3_column_count(pStmt); i++)
      AddAttrSplit(outData, iOutSize, sqlite3_column_name(pStmt, i), Col(pStmt, i));
    AddAttr(outData, iOutSize, ">", csIdx);
  }
  if (pStmt)
    Ok(ErrInfo);
  sqlite3_finalize(pStmt);
  free(csList);
  FreeFields(pMeta, iNoMeta);
  FreeFields(pIn, iNoIn);
  return ErrInfo->m_iRetCode;
}

int WebIntegraDataExt(int iIdx, sqlite3 *pDB, const char *Code, const char *Identifier,
                      const EdiDescribeDataStc *pDescArr, int iNoDesc, const EdiDataStc *pAddDataArr, int iNoAddData,
                      int *iStatus, EdiDataStc **p2DataArr, int *iNoData, EdiPointStc **p2PointArr, int *iNoPoint,
                      IOSRFullErrorDataStc *ErrInfo)
{
  *iStatus = *iNoData = *iNoPoint = 0;
  *p2DataArr = NULL;
  *p2PointArr = NULL;
  if (!Known(pDB, Code, NULL))
    return Fail(ErrInfo, 1, "Nieznany rodzaj obiektu '%s'", Code ? Code : "");
  for (int i = 0; i < iNoDesc + iNoAddData; i++)
  {
    const char *csName = i < iNoDesc ? pDescArr[i].m_csName : pAddDataArr[i - iNoDesc].m_csName;
    if (!Known(pDB, Code, csName))
      return Fail(ErrInfo, 1, "Nieznane pole '%s' w tabeli '%s'", csName, Code);
  }

  sqlite3_str *Sql = sqlite3_str_new(pDB);
  sqlite3_str_appendf(Sql, "SELECT * FROM \"%w\" WHERE 1", Code);
  if (iNoDesc == 0)
    sqlite3_str_appendall(Sql, " AND id = ?");
  for (int i = 0; i < iNoDesc; i++)
    sqlite3_str_appendf(Sql, " AND \"%w\" = ?", pDescArr[i].m_csName);
  for (int i = 0; i < iNoAddData; i++)
    sqlite3_str_appendf(Sql, " AND \"%w\" = ?", pAddDataArr[i].m_csName);
  sqlite3_stmt *pStmt = Prepare(pDB, Sql, ErrInfo);
  if (pStmt == NULL)
    return ErrInfo->m_iRetCode;

  char *csParts = strdup(Identifier ? Identifier : ""), *csNext = csParts, *csPart;
  int iParam = 1;
  if (iNoDesc == 0)
    sqlite3_bind_text(pStmt, iParam++, csParts, -1, SQLITE_TRANSIENT);
  for (int i = 0; i < iNoDesc; i++)
    sqlite3_bind_text(pStmt, iParam++, (csPart = strsep(&csNext, ".")) ? csPart : "", -1, SQLITE_TRANSIENT);
  for (int i = 0; i < iNoAddData; i++)
    sqlite3_bind_text(pStmt, iParam++, pAddDataArr[i].m_csValue, -1, SQLITE_TRANSIENT);

  char *csId = NULL;
  if (sqlite3_step(pStmt) == SQLITE_ROW)
  {
    for (int i = 0; i < sqlite3_column_count(pStmt); i++)
    {
      EdiDataStc *pData = PUSH(*p2DataArr, *iNoData);
      COPY(pData->m_csName, sqlite3_column_name(pStmt, i));
      COPY(pData->m_csValue, Col(pStmt, i));
      if (strcmp(pData->m_csName, "id") == 0)
        csId = strdup(pData->m_csValue);
    }
    *iStatus = sqlite3_step(pStmt) != SQLITE_ROW;
  }
  sqlite3_finalize(pStmt);
  free(csParts);
  if (*iStatus == 0)
  {
    free(*p2DataArr);
    *p2DataArr = NULL;
    *iNoData = 0;
  }
  else if (csId != NULL)
  {
    pStmt = Query(pDB, "SELECT x, y FROM points WHERE parcel = ? ORDER BY no", csId);
    while (sqlite3_step(pStmt) == SQLITE_ROW)
    {
      EdiPointStc *pPoint = PUSH(*p2PointArr, *iNoPoint);
      pPoint->m_dX = sqlite3_column_double(pStmt, 0);
      pPoint->m_dY = sqlite3_column_double(pStmt, 1);
    }
    sqlite3_finalize(pStmt);
  }
  free(csId);
  return Ok(ErrInfo);
}

/* ---- reports ---- */

/* Writes the report text into the export path, as a ZIP archive holding csEntry or, without one,
   as it is; hands back the file's name (malloc'd). */
static int WriteReport(sqlite3_str *Text, const char *csExportPath, const char *csExt, const char *csEntry,
                       char **csFileName, IOSRFullErrorDataStc *ErrInfo)
{
  static int g_iFileNo;
  char csName[64], csPath[4096];
  int iLen = sqlite3_str_length(Text), bOk = 0;
  char *csText = sqlite3_str_finish(Text);
  snprintf(csName, sizeof(csName), "raport_%d_%d.%s", (int) getpid(), __sync_add_and_fetch(&g_iFileNo, 1), csExt);
  snprintf(csPath, sizeof(csPath), "%s%s", csExportPath, csName);
  if (csEntry)
  {
    zip_t *pZip = zip_open(csPath, ZIP_CREATE | ZIP_TRUNCATE, NULL);
    zip_source_t *pSource = pZip ? zip_source_buffer(pZip, csText, iLen, 0) : NULL;
    bOk = pSource && zip_file_add(pZip, csEntry, pSource, ZIP_FL_ENC_UTF_8) >= 0 && zip_close(pZip) == 0;
    if (pZip && !bOk)
      zip_discard(pZip);
  }
  else
  {
    FILE *pFile = fopen(csPath, "wb");
    bOk = pFile && fwrite(csText, 1, iLen, pFile) == (size_t) iLen;
    bOk = pFile && fclose(pFile) == 0 && bOk;
  }
  sqlite3_free(csText);
  if (!bOk)
    return Fail(ErrInfo, 1, "Nie można zapisać pliku '%s'", csPath);
  *csFileName = strdup(csName);
  return Ok(ErrInfo);
}

static void AddLandClasses(sqlite3_str *Text, sqlite3 *pDB, const char *csParcel)
{
  sqlite3_stmt *pStmt = Query(pDB, "SELECT use, soil_class, area FROM land_classes WHERE parcel = ? ORDER BY rowid", csParcel);
  sqlite3_str_appendall(Text, "Klasoużytki (użytek, klasa, powierzchnia [ha]):\n");
  while (sqlite3_step(pStmt) == SQLITE_ROW)
    sqlite3_str_appendf(Text, "  %s %s %.4f\n", Col(pStmt, 0), Col(pStmt, 1), sqlite3_column_double(pStmt, 2));
  sqlite3_finalize(pStmt);
}

static void AddOwners(sqlite3_str *Text, sqlite3 *pDB, const char *csParcel, const int *pSubjects, int iNoSubjects,
                      const EdiValueStc *pNames, int iNoNames, int bIdentifiers, IOSRFullErrorDataStc *ErrInfo)
{
  sqlite3_stmt *pStmt = OwnersQuery(pDB, csParcel, pSubjects, iNoSubjects, pNames, iNoNames, ErrInfo);
  sqlite3_str_appendall(Text, "Właściciele:\n");
  while (sqlite3_step(pStmt) == SQLITE_ROW)
    sqlite3_str_appendf(Text, "  %s %s %s\n", Col(pStmt, 0), Col(pStmt, 1), bIdentifiers ? Col(pStmt, 2) : "");
  sqlite3_finalize(pStmt);
}

/* The clauses passed in or, when none are, every clause of the register. */
static void AddClauses(sqlite3_str *Text, sqlite3 *pDB, const ClauseStc *pClauses, int iNoClauses)
{
  sqlite3_str_appendall(Text, "\nKlauzule:\n");
  for (int i = 0; i < iNoClauses; i++)
    sqlite3_str_appendf(Text, "  [%d] %s\n", pClauses[i].m_iStatus, pClauses[i].m_csClause);
  if (iNoClauses > 0)
    return;
  sqlite3_stmt *pStmt = Query(pDB, "SELECT status, text FROM clauses ORDER BY id", NULL);
  while (sqlite3_step(pStmt) == SQLITE_ROW)
    sqlite3_str_appendf(Text, "  [%d] %s\n", sqlite3_column_int(pStmt, 0), Col(pStmt, 1));
  sqlite3_finalize(pStmt);
}

/* The parcel's JEW and area into csJew / csArea; 0 when the register has no such parcel. */
static int GetParcel(sqlite3 *pDB, const char *csId, char *csJew, size_t iJewSize, double *dArea)
{
  sqlite3_stmt *pStmt = Query(pDB, "SELECT jew, area FROM parcels WHERE id = ?", csId);
  int bFound = sqlite3_step(pStmt) == SQLITE_ROW;
  if (bFound)
  {
    snprintf(csJew, iJewSize, "%s", Col(pStmt, 0));
    *dArea = sqlite3_column_double(pStmt, 1);
  }
  sqlite3_finalize(pStmt);
  return bFound;
}

int WebIntegraExportWrg(int iIdx, sqlite3 *pDB, int iType, const EdiValueStc *IdArr, int iNoId,
                        const EdiValueStc *OwnerIdArr, int iOwnerNoId, int eFlags, const int *pSubjects, int iNosubjects,
                        const ClauseStc *pClauses, int iNoClauses, const char *csExportPath, const char *csPrinterName,
                        const char *csUser, const char *csScale, const EdiValueStc *pJEW, int iNoJew,
                        char **csFileName, IOSRFullErrorDataStc *ErrInfo)
{
  char csJew[256];
  double dArea;
  *csFileName = NULL;
  sqlite3_str *Text = sqlite3_str_new(pDB);
  sqlite3_str_appendf(Text, "Wypis z rejestru gruntów\nTyp: %d (%s)\nFlagi: %d\nUżytkownik: %s\nSkala: %s\n",
                      iType, iType == 0 ? "prywatny" : "publiczny", eFlags, csUser, csScale);
  for (int i = 0; i < iNoId; i++)
  {
    if (!GetParcel(pDB, IdArr[i].m_csValue, csJew, sizeof(csJew), &dArea))
    {
      sqlite3_free(sqlite3_str_finish(Text));
      return Fail(ErrInfo, 1, "Działka '%s' nie istnieje w rejestrze", IdArr[i].m_csValue);
    }
    if (iNoJew > 0 && !InList(csJew, pJEW, iNoJew))
      continue;
    sqlite3_str_appendf(Text, "\nDziałka: %s\nJednostka ewidencyjna: %s\nPowierzchnia [ha]: %.4f\n", IdArr[i].m_csValue, csJew, dArea);
    AddLandClasses(Text, pDB, IdArr[i].m_csValue);
    AddOwners(Text, pDB, IdArr[i].m_csValue, pSubjects, iNosubjects, OwnerIdArr, iOwnerNoId, iType == 0, ErrInfo);
  }
  AddClauses(Text, pDB, pClauses, iNoClauses);
  return WriteReport(Text, csExportPath, "zip", "wypis.txt", csFileName, ErrInfo);
}

/* Unknown parcels are left out of the report, named in the message, and make the return 0x10. */
int WebIntegraGroundClassReport(int iIdx, sqlite3 *pDB, const EdiValueStc *IdArr, int iNoId,
                                const EdiValueStc *OwnerIdArr, int iOwnerNoId, int eFlags, const int *pSubjects,
                                int iNosubjects, const ClauseStc *pClauses, int iNoClauses, const char *csExportPath,
                                const char *csPrinterName, const char *csUser, char **csFileName,
                                IOSRFullErrorDataStc *ErrInfo)
{
  char csJew[256], csUnknown[512] = "";
  double dArea;
  *csFileName = NULL;
  sqlite3_str *Text = sqlite3_str_new(pDB);
  sqlite3_str_appendf(Text, "Raport klasoużytków\nFlagi: %d\nUżytkownik: %s\n", eFlags, csUser);
  for (int i = 0; i < iNoId; i++)
  {
    if (!GetParcel(pDB, IdArr[i].m_csValue, csJew, sizeof(csJew), &dArea))
    {
      snprintf(csUnknown + strlen(csUnknown), sizeof(csUnknown) - strlen(csUnknown), " %s", IdArr[i].m_csValue);
      continue;
    }
    sqlite3_str_appendf(Text, "\nDziałka: %s\nPowierzchnia [ha]: %.4f\n", IdArr[i].m_csValue, dArea);
    AddLandClasses(Text, pDB, IdArr[i].m_csValue);
    AddOwners(Text, pDB, IdArr[i].m_csValue, pSubjects, iNosubjects, OwnerIdArr, iOwnerNoId, 1, ErrInfo);
  }

  sqlite3_str *Sql = sqlite3_str_new(pDB);
  sqlite3_str_appendall(Sql, "SELECT use, soil_class, SUM(area) FROM land_classes WHERE 1");
  AddIn(Sql, "parcel", iNoId);
  sqlite3_str_appendall(Sql, " GROUP BY use, soil_class ORDER BY use, soil_class");
  sqlite3_stmt *pStmt = Prepare(pDB, Sql, ErrInfo);
  int iParam = 1;
  BindValues(pStmt, &iParam, IdArr, iNoId);
  sqlite3_str_appendall(Text, "\nRazem według klas (użytek, klasa, powierzchnia [ha]):\n");
  while (sqlite3_step(pStmt) == SQLITE_ROW)
    sqlite3_str_appendf(Text, "  %s %s %.4f\n", Col(pStmt, 0), Col(pStmt, 1), sqlite3_column_double(pStmt, 2));
  sqlite3_finalize(pStmt);
  AddClauses(Text, pDB, pClauses, iNoClauses);

  if (WriteReport(Text, csExportPath, "zip", "klasouzytki.txt", csFileName, ErrInfo) != 0 || csUnknown[0] == 0)
    return ErrInfo->m_iRetCode;
  return Fail(ErrInfo, 0x10, "Działki nieznane w rejestrze:%s", csUnknown);
}

int WebIntegraRciwnRaport(int iIdx, sqlite3 *pDB, const EdiValueStc *IdArr, int iNoId, const int *pSubjects,
                          int iNosubjects, const char *csExportPath, const char *csPrinterName, char **csFileName,
                          IOSRFullErrorDataStc *ErrInfo)
{
  *csFileName = NULL;
  sqlite3_str *Sql = sqlite3_str_new(pDB);
  sqlite3_str_appendall(Sql, "SELECT parcel, date, price, kind, subject FROM transactions WHERE 1");
  AddIn(Sql, "parcel", iNoId);
  if (iNosubjects > 0)
    AddIn(Sql, "subject", iNosubjects);
  sqlite3_str_appendall(Sql, " ORDER BY parcel, date");
  sqlite3_stmt *pStmt = Prepare(pDB, Sql, ErrInfo);
  if (pStmt == NULL)
    return ErrInfo->m_iRetCode;
  int iParam = 1;
  BindValues(pStmt, &iParam, IdArr, iNoId);
  BindInts(pStmt, &iParam, pSubjects, iNosubjects);

  sqlite3_str *Text = sqlite3_str_new(pDB);
  sqlite3_str_appendall(Text, "\"działka\";\"data\";\"cena\";\"rodzaj\";\"podmiot\"\n");
  while (sqlite3_step(pStmt) == SQLITE_ROW)
    for (int i = 0; i < 5; i++)
      sqlite3_str_appendf(Text, "\"%w\"%s", Col(pStmt, i), i < 4 ? ";" : "\n");
  sqlite3_finalize(pStmt);
  return WriteReport(Text, csExportPath, "csv", NULL, csFileName, ErrInfo);
}
