-- The ZalbeNo database in PostgreSQL syntax: the tables the site reads, fngetuserchildren,
-- prYTDAvailability and the setting rows. Names are unquoted so that the site's queries find them in any case.
create table settings (id varchar(50) primary key, name varchar(200));
insert into settings values
    ('FIRSTMONTH', '4'), ('COMPANYNAME', 'ZalbeNo'), ('EXCELFILEEXTENSION', 'xls'),
    ('SALESMAN', 'Executive'), ('BRAND', 'Brand'), ('CUSTOMERCLASS', 'Customer Class');

create table UserMaster (Id serial primary key, LoginId varchar(50) unique, Password varchar(50), Name varchar(100), Type int, ParentId int, DivisionId varchar(20));

create table CONTROLMASTER (Id serial primary key, Name varchar(100), Url varchar(200), SubMenu varchar(50));
insert into CONTROLMASTER (Name, Url, SubMenu) values ('YTD Availability', 'YTDAvailability.aspx', 'Reports');

-- UserId is the login id.
create table CONTROLACCESSRIGHTS (ControlId int, UserId varchar(50));

create table pcustomer (customerid varchar(20) primary key, customer varchar(100), customerclassid varchar(20), customerclass varchar(100));

-- parentidlist: the ids of the salesman and everyone above, comma separated.
create table customerdivisionsalesman (customerid varchar(20), divisionid varchar(20), salesmanid int, parentidlist varchar(200));

create table pitem (itemid varchar(20) primary key, item varchar(100), brandid varchar(20), brand varchar(100), divisionid varchar(20), itemtypeid varchar(20));

-- An item found available at a customer on a date.
create table availability (customerid varchar(20), itemid varchar(20), entrydate date);

create table RecentReport (Id serial primary key, UserId varchar(50), ReportDate varchar(50), ReportName varchar(100), ReportType varchar(10), ProcedureName varchar(100), parameter varchar(500), criteria varchar(500), Remarks varchar(200));

-- The user and every user below them through ParentId.
create function fngetuserchildren(userid varchar) returns table (usercode int)
language sql stable as $$
    with recursive children (id) as
    (
        select Id from UserMaster where Id = userid::int
        union
        select UserMaster.Id from UserMaster join children on UserMaster.ParentId = children.id
    )
    select id from children
$$;

-- For the user's outlets (in DivisionId and CustClassId when those are not empty), one row per brand
-- (BrandId when given) and customer class: the outlets of that class, and those with an availability
-- entry for an item of that brand from the first day of the financial year (FIRSTMONTH) to today, or
-- the same span a year earlier with PreviousYear. A SUBTOTAL row follows each brand, GRANDTOTAL ends.
create function prYTDAvailability(UserId varchar, DivisionId varchar, BrandId varchar, CustClassId varchar, PreviousYear boolean)
returns table ("SL" varchar, "BRAND" varchar, "CUSTOMERCLASS" varchar, "OUTLETS" bigint, "AVAILABLE" bigint, "AVAILABILITY%" numeric)
language sql stable as $$
    with span as
    (
        select make_date(extract(year from current_date)::int - (extract(month from current_date) < name::int)::int, name::int, 1) - shift as fromdate,
            current_date - shift as todate
        from settings, (select case when PreviousYear then interval '1 year' else interval '0' end as shift) previous
        where id = 'FIRSTMONTH'
    ),
    outlet as
    (
        select distinct customerdivisionsalesman.customerid, customerdivisionsalesman.divisionid, pcustomer.customerclass
        from customerdivisionsalesman join pcustomer on pcustomer.customerid = customerdivisionsalesman.customerid
        where UserId = any (string_to_array(customerdivisionsalesman.parentidlist, ','))
        and (prYTDAvailability.DivisionId = '' or customerdivisionsalesman.divisionid = prYTDAvailability.DivisionId)
        and (CustClassId = '' or pcustomer.customerclassid = CustClassId)
    ),
    cell as
    (
        select brand.brand, outlet.customerclass, count(distinct outlet.customerid) as outlets, count(distinct available.customerid) as available
        from (select distinct brandid, brand, divisionid from pitem where prYTDAvailability.BrandId = '' or brandid = prYTDAvailability.BrandId) brand
        join outlet on outlet.divisionid = brand.divisionid
        left join (availability join pitem on pitem.itemid = availability.itemid join span on availability.entrydate between span.fromdate and span.todate) available
            on available.customerid = outlet.customerid and available.brandid = brand.brandid
        group by brand.brandid, brand.brand, outlet.customerclass
    )
    select case when grouping(customerclass) = 0 then (row_number() over (partition by brand, grouping(customerclass) order by customerclass))::varchar else '' end,
        case when grouping(brand) = 1 then 'GRANDTOTAL' when grouping(customerclass) = 1 then 'SUBTOTAL' else brand end,
        coalesce(customerclass, ''),
        sum(outlets)::bigint,
        sum(available)::bigint,
        round(100.0 * sum(available) / nullif(sum(outlets), 0), 2)
    from cell
    group by grouping sets ((brand, customerclass), (brand), ())
    order by grouping(cell.brand), cell.brand, grouping(cell.customerclass), cell.customerclass
$$;
