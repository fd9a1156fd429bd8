-- Test data: a manager with one executive under them, the manager's access to YTDAvailability.aspx,
-- customers of two classes under the executive, items of two brands in one division, and availability
-- entries dated today and a year ago, so that they fall in this financial year and the one before.
insert into UserMaster (Id, LoginId, Password, Name, Type, ParentId, DivisionId) values
    (1, 'manager', 'manager123', 'Meera Manager', 2, null, null),
    (2, 'executive', 'executive123', 'Esha Executive', 1, 1, null);

insert into CONTROLACCESSRIGHTS (ControlId, UserId) select Id, 'manager' from CONTROLMASTER where Url = 'YTDAvailability.aspx';

insert into pcustomer values ('C1', 'Corner Store', 'RT', 'Retail'), ('C2', 'City Mart', 'RT', 'Retail'), ('C3', 'Grand Hotel', 'HO', 'Hotel');
insert into customerdivisionsalesman values ('C1', 'D1', 2, '2,1'), ('C2', 'D1', 2, '2,1'), ('C3', 'D1', 2, '2,1');

insert into pitem values ('I1', 'Fizz Cola 300ml', 'B1', 'Fizz', 'D1', 'D1'), ('I2', 'Orchard Mango 1l', 'B2', 'Orchard', 'D1', 'D2');

insert into availability values
    ('C1', 'I1', current_date), ('C2', 'I1', current_date), ('C3', 'I2', current_date),
    ('C1', 'I1', current_date - interval '1 year');
