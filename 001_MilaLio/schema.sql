-- Attendance database (PostgreSQL). Loaded once into an empty database: psql -f schema.sql
-- Enums are stored as integers with the values of CSBeHereEFModel/Enums.cs.

create table area (
    areaid serial primary key,
    name text not null
);

create table activity (
    activityid serial primary key,
    name text not null,
    presencemode integer not null default 1,
    dotransfer boolean not null default false,
    passpresence boolean not null default true,
    normalordering integer not null default 0,
    color text,
    fundmanagement boolean not null default false,
    actcatid smallint,
    sickleave boolean not null default false
);

create table worktimerounding (
    worktimeroundingid serial primary key,
    extratime_enter interval not null default '0',
    extratime_leave interval not null default '0',
    roundingunit_enter integer not null default 0,
    roundingunit_leave integer not null default 0,
    minimumdelayforenterrounding interval not null default '0',
    minimumdelayforleaverounding interval not null default '0'
);

create table persongroup (
    persongroupid serial primary key,
    name text not null
);

create table person (
    personid serial primary key,
    firstname text not null,
    lastname text not null,
    nick text unique,
    logintoken text,
    caneditownpresence boolean not null default false,
    persongroupid integer references persongroup,
    teamid integer,
    worktimeroundingid integer references worktimerounding
);

-- Roles give their persons areas and activities.
create table role (
    roleid serial primary key,
    name text not null,
    swaccess_www boolean not null default false
);

create table personrole (
    personid integer not null references person on delete cascade,
    roleid integer not null references role on delete cascade,
    primary key (personid, roleid)
);

create table rolearea (
    roleid integer not null references role on delete cascade,
    areaid integer not null references area on delete cascade,
    primary key (roleid, areaid)
);

create table roleactivity (
    roleid integer not null references role on delete cascade,
    activityid integer not null references activity on delete cascade,
    primary key (roleid, activityid)
);

create table relatedperson (
    masterpersonid integer not null references person on delete cascade,
    relatedpersonid integer not null references person on delete cascade,
    relationtype smallint not null,
    primary key (masterpersonid, relatedpersonid, relationtype)
);

create table personduty (
    persondutyid serial primary key,
    personid integer not null references person on delete cascade,
    name text not null,
    fromdate date not null,
    todate date,
    reportingtype integer not null default 0,
    dayhours numeric,
    hourlywage numeric,
    fixedwage numeric,
    mealticketafterhours numeric,
    pauseafter interval,
    pauselength interval,
    pauseactivityid integer references activity
);

create table personshift (
    personshiftid serial primary key,
    persondutyid integer not null references personduty on delete cascade,
    shiftfrom timestamp not null,
    shiftto timestamp not null,
    hours numeric not null,
    activityid integer references activity
);

create table persondutyactivity (
    persondutyactivityid serial primary key,
    persondutyid integer not null references personduty on delete cascade,
    activityid integer not null references activity,
    firstyearfund numeric,
    nextyearfund numeric,
    unique (persondutyid, activityid)
);

create table persondutymonthworksum (
    persondutymonthworksumid serial primary key,
    persondutyid integer not null references personduty on delete cascade,
    month date not null,
    monthstartminutes integer not null,
    monthendminutes integer,
    note text,
    unique (persondutyid, month)
);

create table persondutymonthactivitysum (
    persondutymonthactivitysumid serial primary key,
    persondutyid integer not null references personduty on delete cascade,
    activityid integer not null references activity,
    month date not null,
    monthstarthours numeric not null,
    monthendhours numeric,
    unique (persondutyid, activityid, month)
);

create table presauth (
    presauthid serial primary key,
    personid integer references person,
    madeat timestamp not null default localtimestamp
);

create table worktimechange (
    worktimechangeid serial primary key,
    personid integer not null references person on delete cascade,
    madebypersonid integer references person,
    madeat timestamp not null default clock_timestamp()::timestamp,
    wtctype integer not null,
    presauthid integer references presauth on delete set null
);

create table authentdevice (
    authentdeviceid serial primary key,
    name text not null,
    devicetechid integer not null,
    toareaid integer references area
);

create table personswdevice (
    personid integer not null references person on delete cascade,
    authentdeviceid integer not null references authentdevice on delete cascade,
    primary key (personid, authentdeviceid)
);

-- A clock event; one made or deleted by an edit names its worktime change.
create table authentication (
    authenticationid serial primary key,
    personid integer not null references person on delete cascade,
    requesttime timestamp not null,
    authentdeviceid integer references authentdevice,
    authtype integer not null default 0,
    toareaid integer references area,
    activityid integer references activity,
    persondutyid integer references personduty,
    note text,
    createdwtcid integer references worktimechange on delete cascade,
    deletedwtcid integer references worktimechange on delete set null
);
create index authentication_person_time on authentication (personid, requesttime);

create table personkey (
    personkeyid serial primary key,
    personid integer references person on delete cascade
);

create table signal (
    signalid serial primary key,
    personid integer references person on delete cascade,
    personkeyid integer references personkey,
    signaltime timestamp not null
);

create table vacation (
    vacationid serial primary key,
    persondutyid integer not null references personduty on delete cascade,
    activityid integer not null references activity,
    datefrom date not null,
    dateto date not null,
    timefrom numeric not null default 0,
    timeto numeric not null default 1,
    note text,
    presauthid integer references presauth on delete set null
);

create view effauthentication as
    select authenticationid, personid, requesttime, authentdeviceid, authtype, toareaid, activityid, persondutyid, note, createdwtcid
    from authentication where deletedwtcid is null;

create view person_allroles as
    select pr.personid, r.roleid, r.name, r.swaccess_www
    from personrole pr join role r on r.roleid = pr.roleid;

create view person_allactivities as
    select distinct pr.personid, ra.activityid
    from personrole pr join roleactivity ra on ra.roleid = pr.roleid;

-- Each person with the activity and area of the last clock event (null activity: out).
create view personstate as
    select p.personid, p.firstname, p.lastname, a.activityid, a.toareaid as areaid, p.teamid, p.persongroupid, a.requesttime as fromtime
    from person p
    left join lateral (select e.activityid, e.toareaid, e.requesttime from effauthentication e
                       where e.personid = p.personid and e.requesttime <= localtimestamp
                       order by e.requesttime desc, e.authenticationid desc limit 1) a on true;

-- The block presences (vacations) in [startdate, enddateplus1): one span a working day
-- (Monday to Friday), from the start of the day, dayhours long times the part of the day.
create function computeblockpresence(startdate timestamp, enddateplus1 timestamp)
returns table (personid integer, persondutyid integer, vacationid integer, datetimefrom timestamp, datetimeto timestamp)
language sql stable as $$
    select pd.personid, pd.persondutyid, v.vacationid,
           d + (v.timefrom * coalesce(pd.dayhours, 8)) * interval '1 hour',
           d + (v.timeto * coalesce(pd.dayhours, 8)) * interval '1 hour'
    from vacation v
    join personduty pd on pd.persondutyid = v.persondutyid
    cross join lateral generate_series(v.datefrom::timestamp, v.dateto::timestamp, interval '1 day') d
    where extract(isodow from d) < 6 and d < enddateplus1 and d + interval '1 day' > startdate
    order by pd.personid, d
$$;

-- The reference of each activity fund on refdate: the opening hours of the latest saved month
-- up to refdate, else the first-year fund from the start of the duty.
create function persondutyactivityfundreferences(refdate date)
returns table (persondutyid integer, activityid integer, refdate date, refhours numeric)
language sql stable as $$
    select pda.persondutyid, pda.activityid,
           coalesce(s.month, pd.fromdate), coalesce(s.monthstarthours, pda.firstyearfund)
    from persondutyactivity pda
    join personduty pd on pd.persondutyid = pda.persondutyid
    left join lateral (select m.month, m.monthstarthours from persondutymonthactivitysum m
                       where m.persondutyid = pda.persondutyid and m.activityid = pda.activityid and m.month <= $1
                       order by m.month desc limit 1) s on true
    where pd.fromdate <= $1 and (pd.todate is null or pd.todate >= $1) and coalesce(s.monthstarthours, pda.firstyearfund) is not null
$$;
