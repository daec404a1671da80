-- Tablas de Sage 200 que el programa lee y escribe, con las columnas que nombran sus sentencias
-- y los tipos de SQL Server; el sustituto de SQL Server lo aplica a un fichero SQLite nuevo.
-- Las fechas se guardan como texto 'yyyy-MM-dd HH:mm:ss.fff'.

CREATE TABLE lsysTiposEsp (sysGrupo smallint, sysIdTipoOrigen varchar(50), sysLongitud smallint);
CREATE TABLE Empresas (CodigoEmpresa smallint PRIMARY KEY, CodigoTerritorio smallint, FechaBaja datetime);
CREATE TABLE Periodos (CodigoEmpresa smallint, Ejercicio smallint, NumeroPeriodo smallint, FechaInicio datetime);
CREATE TABLE TiposIva (CodigoIva smallint, CodigoTerritorio smallint, CuentaIvaRepercutido varchar(15), CuentaRecargo varchar(15));
CREATE TABLE TiposRetencion (CodigoRetencion smallint PRIMARY KEY, [%Retencion] decimal(28,10));
CREATE TABLE ClientesContaPGC (CodigoEmpresa smallint, ClienteOProveedor varchar(1), TipoPlanCuenta smallint, CodigoCuenta varchar(15),
    CodigoClienteProveedor varchar(15), CifDni varchar(13), SiglaNacion varchar(2), CodigoTransaccion tinyint);
CREATE TABLE ClientesProveedores (SiglaNacion varchar(2), CifDni varchar(13), ClienteProveedor varchar(40));
CREATE TABLE TmpIME_PlanCuentasPGC (CodigoEmpresa smallint, CodigoCuenta varchar(15), Cuenta varchar(50), ClienteOProveedor varchar(1),
    IdProcesoIME uniqueidentifier);
CREATE TABLE TmpIME_ClientesProveedores (CodigoEmpresa smallint, ClienteOProveedor varchar(1), CodigoClienteProveedor varchar(15),
    RazonSocial varchar(40), RazonSocial2 varchar(40), Nombre varchar(35), CodigoCuenta varchar(15), CifDni varchar(13), CifEuropeo varchar(15),
    CodigoSigla varchar(2), ViaPublica varchar(40), Numero1 varchar(4), Numero2 varchar(4), Escalera varchar(2), Piso varchar(2),
    Puerta varchar(2), Letra varchar(2), CodigoPostal varchar(8), CodigoMunicipio varchar(7), Municipio varchar(25), ColaMunicipio varchar(25),
    CodigoProvincia varchar(5), Provincia varchar(20), CodigoNacion smallint, Nacion varchar(25), Telefono varchar(15),
    CodigoTransaccion tinyint, CodigoRetencion smallint, Deducible smallint, CodigoIva smallint, Exclusion347 smallint, Email1 varchar(250),
    CodigoCategoriaCliente_ varchar(10), IdProcesoIME uniqueidentifier, CodigoTerritorio smallint, SiglaNacion varchar(2),
    PersonaFisicaJuridica varchar(1), TipoCif varchar(1));
CREATE TABLE TmpIME_MovConta (Ejercicio smallint, CodigoEmpresa smallint, Asiento int, CargoAbono varchar(1), CodigoCuenta varchar(15),
    Contrapartida varchar(15), FechaAsiento datetime, DocumentoConta varchar(9), Comentario varchar(40), ImporteAsiento decimal(28,10),
    FechaVencimiento datetime, NumeroPeriodo smallint, IdProcesoIME uniqueidentifier, TipoCarteraIME smallint, TipoAnaliticaIME smallint,
    StatusTraspasadoIME tinyint, TipoImportacionIME tinyint,
    BaseIva1 decimal(28,10), PorBaseCorrectora1 decimal(28,10), PorIva1 decimal(28,10), CuotaIva1 decimal(28,10),
    PorRecargoEquivalencia1 decimal(28,10), RecargoEquivalencia1 decimal(28,10), CodigoTransaccion1 tinyint, CodigoIva1 smallint,
    BaseIva2 decimal(28,10), PorBaseCorrectora2 decimal(28,10), PorIva2 decimal(28,10), CuotaIva2 decimal(28,10),
    PorRecargoEquivalencia2 decimal(28,10), RecargoEquivalencia2 decimal(28,10), CodigoTransaccion2 tinyint, CodigoIva2 smallint,
    BaseIva3 decimal(28,10), PorBaseCorrectora3 decimal(28,10), PorIva3 decimal(28,10), CuotaIva3 decimal(28,10),
    PorRecargoEquivalencia3 decimal(28,10), RecargoEquivalencia3 decimal(28,10), CodigoTransaccion3 tinyint, CodigoIva3 smallint,
    BaseIva4 decimal(28,10), PorBaseCorrectora4 decimal(28,10), PorIva4 decimal(28,10), CuotaIva4 decimal(28,10),
    PorRecargoEquivalencia4 decimal(28,10), RecargoEquivalencia4 decimal(28,10), CodigoTransaccion4 tinyint, CodigoIva4 smallint,
    Serie varchar(10), Factura int, SuFacturaNo varchar(40), FechaFactura datetime, ImporteFactura decimal(28,10), TipoFactura varchar(1),
    EjercicioFactura smallint, CodigoCuentaFactura varchar(15), SiglaNacion varchar(2), CifDni varchar(13), Nombre varchar(35),
    FechaOperacion datetime, CodigoRetencion smallint, BaseRetencion decimal(28,10), PorRetencion decimal(28,10), ImporteRetencion decimal(28,10),
    Intracomunitaria smallint, AbonoIva smallint, EjercicioFacturaOriginal smallint, SerieFacturaOriginal varchar(10),
    NumeroFacturaOriginal int, FechaFacturaOriginal datetime, TipoRectificativa smallint, ClaveOperacionFactura_ varchar(1),
    CodigoTerritorio smallint, Previsiones varchar(1), MantenerAsiento tinyint);
CREATE TABLE lsysCampos (sysId varchar(50), sysTipoTab smallint, sysLongitud smallint, sysNulo smallint, sysRotulo varchar(50),
    sysAplicacion varchar(3), sysConfigurable smallint, sysDeUsuario smallint, sysModificado smallint, sysCampoLibre smallint);
CREATE TABLE lsysVarApli (sysNombre varchar(50), sysPersistente smallint, sysVisible smallint, sysConfigurable smallint,
    sysDeUsuario smallint, sysModificado smallint, sysCampoSeguro smallint);
CREATE TABLE lsysIni (sysUsuario smallint, sysGrupo smallint, sysFicheroIni varchar(50), sysSeccion varchar(50), sysItem varchar(50),
    sysContenidoIni varchar(255));

-- Datos de ejemplo: la empresa 1, en activo, con cuentas de 9 dígitos.
INSERT INTO Empresas VALUES (1, 1, NULL);
INSERT INTO lsysTiposEsp VALUES (1, 'CodigoCuenta', 9);

-- Los doce periodos mensuales del año en curso.
WITH RECURSIVE mes(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM mes WHERE n < 12)
INSERT INTO Periodos SELECT 1, CAST(strftime('%Y', 'now') AS INTEGER), n, strftime('%Y', 'now') || printf('-%02d-01 00:00:00.000', n) FROM mes;

-- Tipos de IVA del territorio 1 con sus cuentas de IVA repercutido y de recargo en forma corta ('477.1' es 477000001):
-- 1 general (21 %), 3 reducido (10 %), 4 superreducido (4 %), 5 exento. El 2 queda para la inversión del sujeto pasivo.
INSERT INTO TiposIva VALUES (1, 1, '477.1', '477.51'), (3, 1, '477.3', '477.53'), (4, 1, '477.4', '477.54'), (5, 1, '477.5', '477.55');

-- Retenciones de IRPF: profesionales 15 %, profesionales de nuevo inicio 7 %, arrendamientos 19 %, módulos 1 %.
INSERT INTO TiposRetencion VALUES (1, 15), (2, 7), (3, 19), (4, 1);

-- Dos clientes ya dados de alta (plan 2008): uno nacional y uno intracomunitario (transacción 33).
INSERT INTO ClientesProveedores VALUES ('ES', 'B12345678', 'Construcciones Levante SL'), ('FR', '40303265045', 'Vins de Bordeaux SARL');
INSERT INTO ClientesContaPGC VALUES (1, 'C', 2008, '430000001', '430000001', 'B12345678', 'ES', 1),
    (1, 'C', 2008, '430000003', '430000002', '40303265045', 'FR', 33);
