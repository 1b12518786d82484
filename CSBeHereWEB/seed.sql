-- The data that the start loads into an empty database: one person (nick admin) who may use every
-- module, with the areas and activities the pages need.
insert into area (name) values ('Kancelář');
insert into activity (name, presencemode, passpresence, normalordering, color, fundmanagement, actcatid) values
    ('Práce', 1, true, 1, '#4caf50', false, null),
    ('Pauza', 0, false, 2, '#9e9e9e', false, null),
    ('Dovolená', 1, false, 3, '#2196f3', false, null),
    ('Sick day', 1, false, 4, '#ff9800', true, null),
    ('Družina', 1, true, 5, '#e91e63', false, 1);
insert into role (name, swaccess_www, modules) values ('Správce', true, '{Druzina,Roles,Dashboard,DayOverview,Persons}');
insert into person (firstname, lastname, nick, caneditownpresence) values ('Admin', 'Správce', 'admin', true);
insert into personrole select p.personid, r.roleid from person p, role r;
insert into rolearea select r.roleid, a.areaid from role r, area a;
insert into roleactivity select r.roleid, a.activityid from role r, activity a where a.passpresence;
insert into personduty (personid, name, fromdate, reportingtype, dayhours, pauseafter, pauselength, pauseactivityid)
    select p.personid, 'Hlavní úvazek', date_trunc('year', current_date), 2, 8, '6 hours', '30 minutes', a.activityid
    from person p, activity a where a.name = 'Pauza';
insert into persondutyactivity (persondutyid, activityid, firstyearfund, nextyearfund)
    select d.persondutyid, a.activityid, 40, 40 from personduty d, activity a where a.fundmanagement;
insert into authentdevice (name, devicetechid, toareaid) select 'Vchod', 1, areaid from area;
insert into personswdevice select p.personid, d.authentdeviceid from person p, authentdevice d;
