-- Attendance database (PostgreSQL). Loaded once into an empty database: psql -f schema.sql
-- Enums are stored as integers with the values of CSBeHereEFModel/Enums.cs.

-- The version of this schema; the web application refuses another one.
create table dbversion (version integer not null);
insert into dbversion values (1);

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
    swaccess_www boolean not null default false,
    modules text[] not null default '{}'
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

create table personstdactivity (
    personid integer not null references person on delete cascade,
    actcatid smallint not null,
    activityid integer not null references activity,
    primary key (personid, actcatid)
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
    select pr.personid, r.roleid, r.name, r.swaccess_www, r.modules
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

-- Refuses a change that touches a clock event made by an authorized worktime change.
create function checknotauthorized(p_personid integer, p_authids integer[], p_from timestamp, p_to timestamp)
returns void language plpgsql as $$
begin
    if exists (select 1 from effauthentication e join worktimechange w on w.worktimechangeid = e.createdwtcid
               where e.personid = p_personid and w.presauthid is not null
                 and (e.authenticationid = any(p_authids) or (e.requesttime >= p_from and e.requesttime <= p_to))) then
        raise exception 'Úprava zamítnuta - Požadovaná úprava by pozměnila už autorizovanou prezenci.' using errcode = '50004';
    end if;
end $$;

-- Creates a presence (wtctype 1) or changes one (wtctype 2, its start and inner events given) of a
-- person from begin to end, each given as the nearest clock event, now, or a custom time (no end:
-- the presence stays open). The clock events of the original presence and those inside the new
-- span are deleted by the new worktime change; the state after the end is kept.
create function editpresence(p_loggedpersonid integer, p_personid integer, p_persondutyid integer, p_areaid integer, p_activityid integer,
    p_nearestauthbeforeid integer, p_now boolean, p_otherbeginning timestamp, p_nearestauthafterid integer, p_closingnow boolean, p_otherend timestamp,
    p_wtctype smallint, p_originalstartauthid integer, p_innerauthenticationids text, p_note text)
returns integer language plpgsql as $$
declare
    v_begin timestamp;
    v_end timestamp;
    v_wtc integer;
    v_originals integer[];
    v_after record;
begin
    v_begin := case when p_nearestauthbeforeid is not null then (select requesttime from effauthentication where authenticationid = p_nearestauthbeforeid)
                    when p_now then localtimestamp(0) else p_otherbeginning end;
    v_end := case when p_nearestauthafterid is not null then (select requesttime from effauthentication where authenticationid = p_nearestauthafterid)
                  when p_closingnow then localtimestamp(0) else p_otherend end;
    if v_begin is null then
        raise exception 'Presence without a beginning';
    end if;
    if v_end is not null and v_end <= v_begin then
        raise exception 'Nelze vložit prezenci nulové délky';
    end if;
    v_originals := array_remove(string_to_array(coalesce(p_innerauthenticationids, ''), ',')::integer[] || p_originalstartauthid, null);
    perform checknotauthorized(p_personid, v_originals, v_begin, coalesce(v_end, v_begin));

    insert into worktimechange (personid, madebypersonid, wtctype) values (p_personid, p_loggedpersonid, p_wtctype) returning worktimechangeid into v_wtc;
    update authentication set deletedwtcid = v_wtc
    where personid = p_personid and deletedwtcid is null
      and (authenticationid = any(v_originals) or requesttime = v_begin or (requesttime > v_begin and requesttime < v_end));
    if v_end is not null and not exists (select 1 from effauthentication where personid = p_personid and requesttime = v_end) then
        select activityid, toareaid, persondutyid into v_after from effauthentication
        where personid = p_personid and requesttime < v_end order by requesttime desc, authenticationid desc limit 1;
        insert into authentication (personid, requesttime, authtype, toareaid, activityid, persondutyid, createdwtcid)
        values (p_personid, v_end, 0, v_after.toareaid, v_after.activityid, v_after.persondutyid, v_wtc);
    end if;
    insert into authentication (personid, requesttime, authtype, toareaid, activityid, persondutyid, note, createdwtcid)
    values (p_personid, v_begin, 0, p_areaid, p_activityid, p_persondutyid, nullif(p_note, ''), v_wtc);
    return v_wtc;
end $$;

-- Deletes the presence that starts at the clock event: that event and the following ones that
-- continue the same presence, by a new worktime change.
create function deletepresence(p_loggedpersonid integer, p_authenticationid integer, p_wtctype smallint)
returns integer language plpgsql as $$
declare
    v_start effauthentication;
    v_next effauthentication;
    v_wtc integer;
begin
    select * into v_start from effauthentication where authenticationid = p_authenticationid;
    if v_start is null then
        raise exception 'Presence not found';
    end if;
    perform checknotauthorized(v_start.personid, array[p_authenticationid], v_start.requesttime, v_start.requesttime);
    insert into worktimechange (personid, madebypersonid, wtctype) values (v_start.personid, p_loggedpersonid, p_wtctype) returning worktimechangeid into v_wtc;
    update authentication set deletedwtcid = v_wtc where authenticationid = p_authenticationid;
    for v_next in select * from effauthentication where personid = v_start.personid and requesttime >= v_start.requesttime order by requesttime, authenticationid loop
        exit when v_next.activityid is distinct from v_start.activityid or v_next.toareaid is distinct from v_start.toareaid
            or v_next.persondutyid is distinct from v_start.persondutyid or v_next.note is distinct from v_start.note;
        perform checknotauthorized(v_start.personid, array[v_next.authenticationid], null, null);
        update authentication set deletedwtcid = v_wtc where authenticationid = v_next.authenticationid;
    end loop;
    return v_wtc;
end $$;

-- Undoes the newest worktime change of the person: its clock events go, those it deleted come
-- back. Returns its id, or null when there is none.
create function deletelastworktimechange(p_loggedpersonid integer)
returns integer language plpgsql as $$
declare
    v_wtc worktimechange;
begin
    select * into v_wtc from worktimechange where personid = p_loggedpersonid order by madeat desc, worktimechangeid desc limit 1;
    if v_wtc is null then
        return null;
    end if;
    if v_wtc.presauthid is not null then
        raise exception 'Změna pracovní doby je už autorizována.' using errcode = '50004';
    end if;
    delete from worktimechange where worktimechangeid = v_wtc.worktimechangeid;
    return v_wtc.worktimechangeid;
end $$;

-- Records a pass of a person into an activity (null: leaving) at a time, by the logged person.
create function setpresence(p_loggedpersonid integer, p_personid integer, p_persondutyid integer, p_areaid integer, p_activityid integer,
    p_time timestamp, p_authentdeviceid integer, p_wtctype smallint, p_note text)
returns integer language plpgsql as $$
declare
    v_wtc integer;
begin
    insert into worktimechange (personid, madebypersonid, wtctype) values (p_personid, p_loggedpersonid, p_wtctype) returning worktimechangeid into v_wtc;
    insert into authentication (personid, requesttime, authentdeviceid, authtype, toareaid, activityid, persondutyid, note, createdwtcid)
    values (p_personid, p_time, p_authentdeviceid, 0, p_areaid, p_activityid, p_persondutyid, p_note, v_wtc);
    return v_wtc;
end $$;

-- The working days (Monday to Friday) that a block from datefrom to dateto takes, each the part
-- timeto - timefrom of a day, and the hours of them on the duty.
create function vacationlength_days(p_persondutyid integer, p_datefrom date, p_dateto date, p_timefrom numeric, p_timeto numeric)
returns double precision language sql stable as $$
    select (count(*) * (p_timeto - p_timefrom))::double precision
    from generate_series(p_datefrom::timestamp, p_dateto::timestamp, interval '1 day') d
    where extract(isodow from d) < 6
$$;

create function vacationlength_hours(p_persondutyid integer, p_datefrom date, p_dateto date, p_timefrom numeric, p_timeto numeric)
returns double precision language sql stable as $$
    select vacationlength_days(p_persondutyid, p_datefrom, p_dateto, p_timefrom, p_timeto) * coalesce(pd.dayhours, 8)::double precision
    from personduty pd where pd.persondutyid = p_persondutyid
$$;
